using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell;

/// <summary>Lightweight chrome summary for legacy operational windows.</summary>
public partial class ReplacementWindowHeader : UserControl
{
    /// <summary>
    /// Has no code-behind state; everything comes from its markup.
    /// </summary>
    public ReplacementWindowHeader() => InitializeComponent();
}
