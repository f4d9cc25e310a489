/*
 * Code-behind for the incoming message details panel; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Inbox;

/// <summary>Selected incoming message details.</summary>
public partial class IncomingDetailsView : UserControl
{
    public IncomingDetailsView() => InitializeComponent();
}
