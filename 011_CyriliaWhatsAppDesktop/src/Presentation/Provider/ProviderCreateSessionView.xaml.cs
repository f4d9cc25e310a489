/*
 * Code-behind that only builds the control's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public partial class ProviderCreateSessionView : UserControl
{
    public ProviderCreateSessionView() => InitializeComponent();
}
