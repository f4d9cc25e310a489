// Stand-in for HandyControl's MessageBox, written for this project: Show hands on to WPF's MessageBox.
using System.Windows;

namespace HandyControl.Controls;

public sealed class MessageBox : Window
{
    public static MessageBoxResult Show(System.Windows.Window? owner, string messageBoxText, string? caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) =>
        owner is null
            ? System.Windows.MessageBox.Show(messageBoxText, caption ?? string.Empty, button, icon, defaultResult)
            : System.Windows.MessageBox.Show(owner, messageBoxText, caption ?? string.Empty, button, icon, defaultResult);
}
