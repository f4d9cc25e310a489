/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell
{
    public partial class LegacyShellView : UserControl
    {
        public LegacyShellView()
        {
            InitializeComponent();
        }
    }
}
