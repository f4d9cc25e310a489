/*
 * Code-behind that loads the XAML for the group account links view.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

public partial class GroupAccountLinksView : UserControl
{
    public GroupAccountLinksView()
    {
        InitializeComponent();
    }
}
