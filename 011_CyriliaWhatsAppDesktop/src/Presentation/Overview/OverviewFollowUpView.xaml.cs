/*
 * Code-behind for the follow-up panel; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public partial class OverviewFollowUpView : UserControl
{
    public OverviewFollowUpView() => InitializeComponent();
}
