/*
 * Shows a modal message box. It uses the HandyControl box when the application's resources hold a
 * Brush under "ReplacementChromeBrush". It uses the standard WPF box otherwise, or when the
 * HandyControl path throws a XamlParseException. Results from the HandyControl path are mapped so
 * callers get the values the standard box would give.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell
{
    public static class ApplicationMessageBox
    {
        public static MessageBoxResult Show(string message, string caption = null, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
            => Show(null, message, caption, button, icon, defaultResult);

        public static MessageBoxResult Show(Window owner, string message, string caption = null, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            if (System.Windows.Application.Current?.TryFindResource("ReplacementChromeBrush") is Brush)
            {
                try
                {
                    // Registered before each themed show; a XamlParseException from here or from
                    // the show drops through to the standard box below.
                    ReplacementWindowChrome.Register();
                    var result = HandyControl.Controls.MessageBox.Show(owner, message, caption, button, icon, defaultResult);
                    // An OK box always reports OK, and a Yes/No box closed as Cancel reports No,
                    // since a Yes/No box has no Cancel answer.
                    return button == MessageBoxButton.OK
                        ? MessageBoxResult.OK
                        : button == MessageBoxButton.YesNo && result == MessageBoxResult.Cancel ? MessageBoxResult.No : result;
                }
                catch (XamlParseException) { }
            }
            // A null caption is passed as an empty string.
            return owner is null
                ? System.Windows.MessageBox.Show(message, caption ?? string.Empty, button, icon, defaultResult)
                : System.Windows.MessageBox.Show(owner, message, caption ?? string.Empty, button, icon, defaultResult);
        }
    }
}
