/*
 * Code-behind for the system information view; it only loads its XAML component tree.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;

public partial class SystemInformationView : UserControl
{
    public SystemInformationView() => InitializeComponent();
}
