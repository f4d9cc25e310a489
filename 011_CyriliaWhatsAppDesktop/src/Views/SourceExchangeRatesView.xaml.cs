/*
 * Code-behind for the source exchange rates view; loads markup.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class SourceExchangeRatesView : UserControl
{
    public SourceExchangeRatesView()
    {
        InitializeComponent();
    }
}
