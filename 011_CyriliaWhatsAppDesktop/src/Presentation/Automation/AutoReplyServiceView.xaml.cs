/*
 * Loads the control's XAML-defined content.
 */
using System.Windows.Controls;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;
public partial class AutoReplyServiceView : UserControl
{
    public AutoReplyServiceView()
    {
        InitializeComponent();
    }
}
