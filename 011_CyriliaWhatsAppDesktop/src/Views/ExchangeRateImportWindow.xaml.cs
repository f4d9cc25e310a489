/*
 * Modal that refreshes the exchange-rate view model when shown and exposes the chosen import as
 * Selection. A cancellation source scoped to the window is cancelled and disposed on close, which
 * cancels the token passed to any refresh still running.
 */
using System.Threading;
using System.Windows;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Modal that lets the user pick a published exchange rate to import.
/// </summary>
public partial class ExchangeRateImportWindow : HandyControl.Controls.Window
{
    private readonly SourceExchangeRatesViewModel _vm;
    private readonly CancellationTokenSource _lifetime = new();

    public ImportPublishedExchangeRate? Selection { get; private set; }

    public ExchangeRateImportWindow(SourceExchangeRatesViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += OnLoaded;
        Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the refresh run only on the first Loaded event.
        Loaded -= OnLoaded;
        await _vm.RefreshAsync(_lifetime.Token);
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        Selection = _vm.CreateImport();
        // A null import leaves the dialog open and DialogResult unset.
        if (Selection is not null)
            DialogResult = true;
    }

}
