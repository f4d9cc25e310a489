/*
 * Code-behind for the license summary view; it only loads its XAML component tree.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;

public partial class LicenseSummaryView : UserControl
{
    public LicenseSummaryView() => InitializeComponent();
}
