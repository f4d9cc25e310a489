/*
 * Code-behind for the system events view; it only loads its XAML component tree.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;

public partial class SystemEventsView : UserControl
{
    public SystemEventsView() => InitializeComponent();
}
