using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration
{
    public partial class WorkerServiceView : UserControl { public WorkerServiceView() => InitializeComponent(); }
}
