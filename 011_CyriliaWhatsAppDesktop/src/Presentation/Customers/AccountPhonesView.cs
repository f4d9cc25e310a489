/*
 * Code-behind for the phones view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public partial class AccountPhonesView : UserControl
{
    public AccountPhonesView() => InitializeComponent();
}
