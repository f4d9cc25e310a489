/*
 * Code-behind for the login panel. It exposes the user name and password inputs for the owner to
 * read, and it re-raises the login, forget and close clicks as events with the view as sender.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Startup
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        internal PasswordBox PasswordControl => PasswordInput;

        internal TextBox NameControl => UserNameInput;

        public event RoutedEventHandler LoginRequested;
        public event RoutedEventHandler ForgetRequested;
        public event RoutedEventHandler CloseRequested;

        private void OnLogin(object sender, RoutedEventArgs args) => LoginRequested?.Invoke(this, args);
        private void OnForget(object sender, RoutedEventArgs args) => ForgetRequested?.Invoke(this, args);
        private void OnClose(object sender, RoutedEventArgs args) => CloseRequested?.Invoke(this, args);
    }
}
