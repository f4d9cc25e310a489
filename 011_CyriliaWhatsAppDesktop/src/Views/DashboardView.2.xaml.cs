/*
 * Code-behind that only loads the control's markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
