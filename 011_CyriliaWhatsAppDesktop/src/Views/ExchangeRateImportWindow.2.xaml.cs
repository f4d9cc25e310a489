/*
 * Dialog that loads published exchange rates through the view model once shown. On import it
 * stores the view model's chosen import in Selection and sets a true dialog result.
 */
using System.Windows;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Application.ExchangeRates;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class ExchangeRateImportWindow : Window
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
        // Cancels any load still running when the window closes, then frees the token source.
        Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
    }
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _vm.LoadAsync(_lifetime.Token);
    }
    private void OnImport(object sender, RoutedEventArgs e)
    {
        Selection = _vm.CreateImport();
        // A null import leaves the dialog open so the user can choose again.
        if (Selection is not null) DialogResult = true;
    }
}
