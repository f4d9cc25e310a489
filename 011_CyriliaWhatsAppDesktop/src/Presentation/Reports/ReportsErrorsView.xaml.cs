using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Presents the report's error rows.</summary>
public partial class ReportsErrorsView : UserControl
{
    /// <summary>Initializes <see cref="ReportsErrorsView"/>.</summary>
    public ReportsErrorsView()
    {
        // This view has no code-behind logic; its content and bindings come from XAML.
        InitializeComponent();
    }
}
