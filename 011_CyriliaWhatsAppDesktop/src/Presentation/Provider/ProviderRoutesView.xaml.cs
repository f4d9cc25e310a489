/*
 * Holds a WPF control's code-behind, which only loads its XAML, and a record that combines four
 * route fields into one value-compared key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public partial class ProviderRoutesView : UserControl
{
    public ProviderRoutesView() => InitializeComponent();
}

/// <summary>
/// Two keys are equal when operation, branch, destination and priority all match, since records
/// compare by value.
/// </summary>
internal sealed record ProviderRouteKey(
    string Operation,
    string Branch,
    byte Destination,
    int Priority);
