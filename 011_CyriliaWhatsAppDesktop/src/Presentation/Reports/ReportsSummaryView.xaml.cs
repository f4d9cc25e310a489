using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Shows the report totals and the overall success ratio.</summary>
public partial class ReportsSummaryView : UserControl
{
    /// <summary>Initializes <see cref="ReportsSummaryView"/>.</summary>
    public ReportsSummaryView()
    {
        // All content and bindings for this view are defined in XAML.
        InitializeComponent();
    }

}
