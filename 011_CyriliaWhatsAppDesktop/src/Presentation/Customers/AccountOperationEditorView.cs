/*
 * Code-behind for the operation editor view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public partial class AccountOperationEditorView : UserControl
{
    public AccountOperationEditorView() => InitializeComponent();
}
