using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration
{
    public partial class WorkerHeartbeatView : UserControl { public WorkerHeartbeatView() => InitializeComponent(); }
}
