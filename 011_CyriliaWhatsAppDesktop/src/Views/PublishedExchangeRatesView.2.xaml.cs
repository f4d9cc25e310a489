/*
 * Code-behind for a WPF user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class PublishedExchangeRatesView : UserControl
{
    public PublishedExchangeRatesView()
    {
        InitializeComponent();
    }
}
