/*
 * Hosts the outbox grid and creates an OutboxPresentationModel whenever its data context becomes a
 * MessagesViewModel. The model's event subscriptions follow Loaded and Unloaded, the grid narrows
 * its columns on resize, and selection changes are handed to a selection controller.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Views;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Outbox;

public partial class OutboxView : UserControl
{
    public static readonly DependencyProperty PresentationProperty =
                        DependencyProperty.Register(nameof(Presentation), typeof(OutboxPresentationModel), typeof(OutboxView));
    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(nameof(Actions), typeof(OutboxActionsViewModel), typeof(OutboxView));

    public OutboxActionsViewModel Actions { get => (OutboxActionsViewModel)GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public OutboxPresentationModel? Presentation { get => (OutboxPresentationModel?)GetValue(PresentationProperty); private set => SetValue(PresentationProperty, value); }

    private readonly MessageSelectionController _selection = new();

    public OutboxView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => AdaptColumns();
        DataContextChanged += (_, _) =>
        {
            // The previous model is disposed first, so its handlers stop listening to the old view
            // model.
            Presentation?.Dispose();
            Presentation = DataContext is MessagesViewModel model ? new OutboxPresentationModel(model) : null;
            // The new model already attaches in its constructor, so this call finds it attached
            // and returns early.
            if (IsLoaded) Presentation?.Attach();
        };
        Loaded += (_, _) => Presentation?.Attach();
        // Unloading detaches the handlers, and the next Loaded reattaches the same model.
        Unloaded += (_, _) => Presentation?.Dispose();
    }

    private void AdaptColumns()
    {
        // Below 1000 pixels, for example at 900, the narrower widths apply and columns 6 and 7 are
        // hidden, so the grid must have at least eight columns.
        bool compact = ActualWidth < 1000d;
        double[] widths = compact
            ? [60, 60, 110, 80, 100, 95]
            : [60, 60, 145, 105, 110, 120];
        for (int index = 0; index < widths.Length; index++)
            MessagesGrid.Columns[index].Width = new DataGridLength(widths[index]);
        MessagesGrid.Columns[6].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        MessagesGrid.Columns[7].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Resetting the scroll of the detail area and the rest of the selection handling are left to
    /// the controller.
    /// </summary>
    private async void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => await _selection.HandleAsync(
        MessagesGrid,
        e,
        DataContext as MessagesViewModel,
        RequestDetails.ResetScroll);
}
