using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Owns only the current DataGrid snapshot and the single chosen row used by
/// the compact details area.  A new snapshot atomically
/// invalidates the previous selection and returns the operator to its summary.
/// </summary>
public sealed class MessageSelectionController
{
    /// <summary>
    /// Last row reference that triggered a details load. It is compared by reference, so an equal
    /// but new row object counts as a new selection.
    /// </summary>
    private MessageRowViewModel? _detailsSelection;

    public async Task HandleAsync(
        DataGrid grid, SelectionChangedEventArgs args, MessagesViewModel? model, Action resetScroll)
    {
        // A child DataGrid's SelectionChanged can bubble through this UserControl;
        // only the real grid updates the model and summary scroll ownership.
        if (!ReferenceEquals(args.OriginalSource, grid) || model is null)
            return;
        // Clear and refill so the model mirrors the grid's whole current selection, including
        // multi-row ranges, never a stale union.
        model.SelectedMessages.Clear();
        foreach (MessageRowViewModel selectedRow in
            grid.SelectedItems.OfType<MessageRowViewModel>())
            model.SelectedMessages.Add(selectedRow);
        // Re-running /details for an unchanged reference must not yank an operator
        // who scrolled the DataGrid; reset only a genuinely new single selection.
        var newSingleSelection = !ReferenceEquals(_detailsSelection, model.SelectedMessage);
        _detailsSelection = model.SelectedMessage;
        // When no single row is reported, this stays null. Reselecting the same row afterwards
        // then counts as new and reloads its details.
        if (newSingleSelection && model.SelectedMessage is not null)
        {
            // Scroll resets before the awaited load, so new details never appear partway down the
            // summary.
            resetScroll();
            await model.LoadSelectedDetailsAsync().ConfigureAwait(true);
        }
    }
}

/// <summary>
/// Dedicated workstation for message operations.
/// </summary>
public partial class MessagesView : UserControl
{
    /// <summary>
    /// One controller per view instance keeps the remembered selection tied to this grid.
    /// </summary>
    private readonly MessageSelectionController _selection = new();

    public MessagesView() => InitializeComponent();

    /// <summary>
    /// Forwards the supported single row or every row in a range selection.
    /// Keeping this tiny event boundary in WPF avoids coupling MVVM to DataGrid.
    /// </summary>
    private async void MessageSelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        // The handler is async void. Resuming on the UI thread keeps the model updates on the
        // dispatcher.
        await _selection.HandleAsync(
            grid, e, DataContext as MessagesViewModel,
            DetailsSummaryScroll.ScrollToTop).ConfigureAwait(true);
    }

    private void OpenMessageComposer(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MessagesViewModel model) return;
        var owner = Window.GetWindow(this);
        // ShowDialog blocks this handler until the composer closes. Owner is null when the view is
        // not hosted in a window.
        new MessageComposerWindow(model) { Owner = owner }.ShowDialog();
    }
}
