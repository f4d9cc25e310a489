/*
 * Code-behind for a WPF user control; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

#nullable disable
public partial class AccountGroupLinksView : UserControl
{
    public AccountGroupLinksView()
    {
        InitializeComponent();
    }
}
