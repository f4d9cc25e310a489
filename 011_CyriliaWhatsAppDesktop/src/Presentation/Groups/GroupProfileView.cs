/*
 * Code-behind that loads the XAML for the group profile view.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

public partial class GroupProfileView : UserControl
{
    public GroupProfileView()
    {
        InitializeComponent();
    }
}
