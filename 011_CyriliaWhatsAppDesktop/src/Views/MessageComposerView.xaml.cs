/*
 * Lets the user abandon a pending template-send retry after confirming a warning. The handler does
 * nothing while the composer is busy.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class MessageComposerView : UserControl
{
    public MessageComposerView()
    {
        InitializeComponent();
    }

    private void AbandonPendingAttempt(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MessagesViewModel model || model.ComposerBusy)
            return;
        // Only an explicit Yes abandons the attempt; any other result leaves it. A null
        // TemplateSend skips the Abandon call.
        if (ApplicationMessageBox.Show(
                Window.GetWindow(this),
                "قد تكون الرسالة حُفظت بالفعل. راجع الرسائل الصادرة قبل إرسالها مرة أخرى. هل تريد التخلي عن إعادة المحاولة؟",
                "التخلي عن المحاولة", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.None) == MessageBoxResult.Yes)
            model.TemplateSend?.Abandon();
    }
}
