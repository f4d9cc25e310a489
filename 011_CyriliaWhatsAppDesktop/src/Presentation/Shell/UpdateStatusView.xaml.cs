/*
 * Code-behind that only loads the control's XAML and adds no logic.
 */
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell;

/// <summary>
/// Presentation-only update status.
/// </summary>
public partial class UpdateStatusView : UserControl
{
    public UpdateStatusView() => InitializeComponent();
}
