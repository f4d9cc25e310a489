/*
 * Code-behind for the incoming message grid and its details panel. Selecting a row loads its
 * details, an arrow key in a grid without a selection selects the first or last row, and Escape
 * clears the selection and returns focus to the grid.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Cyrilia.WhatsApp.Desktop.Presentation.Inbox;

/// <summary>
/// Professional three-region incoming WhatsApp message table.
/// </summary>
public partial class IncomingPage : UserControl
{
    public IncomingPage() => InitializeComponent();

    private async void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectionChanged bubbles from nested selectors, so only events raised by the handling
        // element itself load details.
        if (ReferenceEquals(sender, args.OriginalSource) && DataContext is IncomingMessagesViewModel model)
        {
            await model.LoadSelectedDetailsAsync();
        }
    }

    private void OnGridKeyDown(object sender, KeyEventArgs args)
    {
        if ((args.Key == Key.Down || args.Key == Key.Up)
            && DataContext is IncomingMessagesViewModel model
            && model.CanRead
            && model.SelectedMessage is null
            && model.Messages.Count > 0)
        {
            // Down selects the first row and Up the last.
            IncomingGrid.SelectedIndex = args.Key == Key.Down ? 0 : model.Messages.Count - 1;
            IncomingGrid.ScrollIntoView(IncomingGrid.SelectedItem);
            // Setting the current cell gives the grid keyboard position on that row; handling the
            // key stops the grid moving again.
            IncomingGrid.CurrentCell = new DataGridCellInfo(
                IncomingGrid.SelectedItem, IncomingGrid.Columns[0]);
            args.Handled = true;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Handled || args.Key != Key.Escape)
        {
            return;
        }

        // Escape acts only when focus is inside the details panel or the grid.
        if (!DetailsPanel.IsKeyboardFocusWithin && !IncomingGrid.IsKeyboardFocusWithin)
        {
            return;
        }
        if (DataContext is IncomingMessagesViewModel model && model.SelectedMessage is not null)
        {
            model.SelectedMessage = null;
            IncomingGrid.Focus();
            args.Handled = true;
        }
    }
}
