/*
 * Modal window that shows a session name and QR image and then polls the connection probe until it
 * reports the session as connected. Each failed or throwing probe counts as an unsuccessful check,
 * with a two-second pause between checks. On success it sets WasConnected, shows the success text,
 * waits 900 ms and closes itself. Closing the window cancels the shared token source. This ends
 * the loop and any pending probe or delay, so nothing runs after close.
 */
using System.Windows;
using System.Windows.Media;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class QrCodeWindow : HandyControl.Controls.Window
{
    private readonly Func<CancellationToken, Task<bool>>? _connectionProbe;
    /// <summary>
    /// Owned by this window and cancelled and disposed in OnClosed; it is the only stop signal for
    /// the polling loop.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private readonly ILogger<QrCodeWindow> _logger;

    public QrCodeWindow(
        string sessionName,
        string status,
        ImageSource? image,
        Func<CancellationToken, Task<bool>>? connectionProbe,
        ILogger<QrCodeWindow>? logger = null)
    {
        InitializeComponent();
        _connectionProbe = connectionProbe;
        _logger = logger ?? NullLogger<QrCodeWindow>.Instance;
        SessionNameText.Text = sessionName;
        StatusText.Text = string.IsNullOrWhiteSpace(status)
            ? "بانتظار التقاط QR من الهاتف..."
            : $"{status} — بانتظار الاتصال...";
        QrImage.Source = image;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Read by the owner after ShowDialog returns; it is set only by a successful probe.
    /// </summary>
    public bool WasConnected { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reading _closed.Token after OnClosed disposes the source would throw, so the loop keeps
        // this copy.
        var cancellationToken = _closed.Token;
        var unsuccessfulChecks = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                bool connected;
                try
                {
                    // The filter lets a cancellation after close reach the outer handler. Any
                    // other failure is shown as a warning and treated as an unsuccessful check, so
                    // polling continues.
                    connected = await _connectionProbe!.Invoke(cancellationToken)
                        .ConfigureAwait(true);
                }
                catch (Exception reportFailure)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    connected = false;
                    StatusText.Text = DesktopUiFailureReporter.Capture(
                        _logger, reportFailure, "QrCode.ConnectionProbe",
                        "QR_CONNECTION_PROBE_FAILED",
                        "تعذر التحقق من اتصال الجلسة.",
                        "سيعاد الفحص تلقائيًا؛ تحقق من خدمة المزود واتصال الهاتف.").DisplayText;
                    StatusText.Foreground = (Brush)FindResource("CyriliaWarningBrush");
                }

                if (connected)
                {
                    WasConnected = true;
                    StatusText.Text = "تم التقاط QR وربط الجلسة بنجاح.";
                    StatusText.Foreground = (Brush)FindResource("CyriliaSuccessBrush");
                    await Task.Delay(TimeSpan.FromMilliseconds(900), cancellationToken)
                        .ConfigureAwait(true);
                    // The window may already have been closed by the operator during the delay, so
                    // it closes itself only while still shown.
                    if (IsVisible)
                        Close();
                    return;
                }

                unsuccessfulChecks++;
                // The check is for equality, so the warning is written once. It comes on the fifth
                // unsuccessful check, after four 2 s delays (about 8 s plus probe time), and a
                // later probe failure can overwrite it.
                if (unsuccessfulChecks == 5)
                {
                    StatusText.Text =
                        "لم يتم ربط الجلسة بعد. تأكد من تشغيل خدمة المزود واتصال الهاتف، وستستمر إعادة المحاولة.";
                    StatusText.Foreground = (Brush)FindResource("CyriliaWarningBrush");
                }
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The operator closed the window before pairing; no deferred action
            // is permitted to run afterward.
        }
    }

    // The CTS is cancelled and disposed exactly once; the handler detaches
    // so a later close cannot touch it again.
    private void OnClosed(object? sender, EventArgs e)
    {
        Closed -= OnClosed;
        // Cancel runs before Dispose so that the pending probe or delay observes cancellation;
        // cancelling a disposed source would throw.
        _closed.Cancel();
        _closed.Dispose();
    }
}
