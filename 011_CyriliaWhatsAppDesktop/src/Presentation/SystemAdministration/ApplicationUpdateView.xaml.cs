/*
 * Code-behind for the application update view; it only loads its XAML component tree.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;

public partial class ApplicationUpdateView : UserControl
{
    public ApplicationUpdateView() => InitializeComponent();
}
