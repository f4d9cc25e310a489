/*
 * Code-behind for the outbox message details panel. It can reset the panel by scrolling to the
 * top, collapsing the cancel confirmation and clearing the copy feedback. It copies the selected
 * message's id to the clipboard and shows either a success note or a clipboard-unavailable note.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Outbox;

public partial class OutboxDetailsView : UserControl
{
    public OutboxDetailsView() => InitializeComponent();

    public void ResetScroll()
    {
        SummaryScroll.ScrollToTop();
        CancelConfirmation.IsExpanded = false;
        CopyIdFeedback.Text = string.Empty;
    }

    private void OnCopyId(object sender, RoutedEventArgs args)
    {
        // Does nothing unless the data context is a MessagesViewModel with a selected message, so
        // the feedback text stays unchanged in that case.
        if (DataContext is not MessagesViewModel messages
            || messages.SelectedMessage is not { } selected)
        {
            return;
        }
        try
        {
            // Formatting with the invariant culture keeps the copied id independent of the user's
            // locale settings.
            var value = selected.Id.ToString(CultureInfo.InvariantCulture);
            Clipboard.SetText(value);
            CopyIdFeedback.Text = ReplacementText.IdCopied;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Clipboard.SetText throws COMException when the clipboard cannot be opened, so the
            // user sees a note instead of an unhandled error.
            CopyIdFeedback.Text = ReplacementText.ClipboardUnavailable;
        }
    }

    private void OnKeepRequest(object sender, RoutedEventArgs args)
        => CancelConfirmation.IsExpanded = false;
}
