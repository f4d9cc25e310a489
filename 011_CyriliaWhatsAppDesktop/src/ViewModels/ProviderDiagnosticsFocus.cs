/*
 * Two records carry data to the view: a QR image to show with a connection probe, and one
 * byte-valued, labelled option.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed record ProviderQrDisplayEventArgs(
    string SessionName,
    string Status,
    System.Windows.Media.ImageSource Image,
    Func<CancellationToken, Task<bool>> ConnectionProbe);

public sealed record RouteDestinationOption(byte Value, string Label);
