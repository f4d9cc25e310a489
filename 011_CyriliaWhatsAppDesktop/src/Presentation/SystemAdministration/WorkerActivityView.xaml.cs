using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration
{
    public partial class WorkerActivityView : UserControl { public WorkerActivityView() => InitializeComponent(); }
}
