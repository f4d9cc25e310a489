/*
 * Code-behind for the published rates page; once loaded with a PublishedExchangeRatesViewModel as
 * DataContext, it asks that model to load its data.
 */
using System.Windows;
using System.Windows.Controls;
using ViewModelNamespace = Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;

public partial class PublishedRatesPage : UserControl
{
    public PublishedRatesPage()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is ViewModelNamespace.PublishedExchangeRatesViewModel model)
            await model.EnsureLoadedAsync();
    }
}
