using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

/// <summary>The local template assignments view.</summary>
public partial class TemplateLocalAssignmentsView : UserControl
{
    /// <summary>Creates the view.</summary>
    public TemplateLocalAssignmentsView() => InitializeComponent();
}
