/*
 * Code-behind for the compose view; its close handler closes the window hosting the control, if
 * there is one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition
{
    public partial class MessageComposeView : UserControl
    {
        public MessageComposeView()
        {
            InitializeComponent();
        }

        private void CloseClicked(object sender, RoutedEventArgs args)
            => Window.GetWindow(this)?.Close();
    }
}
