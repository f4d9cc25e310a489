using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class IncomingMessagesView : UserControl
{
    public IncomingMessagesView()
    {
        // Plain view with no code-behind logic.
        InitializeComponent();
    }
}
