/*
 * Abandons a pending template send. This happens only when the composer is idle and the user
 * answers Yes to the warning. Answering No or a busy composer leaves the attempt intact.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class MessageComposerView : UserControl
{
    public MessageComposerView()
    {
        InitializeComponent();
    }

    private void AbandonPendingAttempt(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MessagesViewModel vm || vm.ComposerBusy
            || MessageBox.Show(Window.GetWindow(this), "قد تكون الرسالة حُفظت بالفعل. راجع الرسائل الصادرة قبل إرسالها مرة أخرى. هل تريد التخلي عن إعادة المحاولة؟", "التخلي عن المحاولة",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        vm.TemplateSend?.Abandon();
    }
}
