/*
 * Code-behind that only loads the control's XAML content and adds no behaviour.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public partial class ScheduledTaskBindingView : UserControl
{
    public ScheduledTaskBindingView()
    {
        InitializeComponent();
    }
}
