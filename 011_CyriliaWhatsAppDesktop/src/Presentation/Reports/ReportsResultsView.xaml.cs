/*
 * Opens a result row's details and puts keyboard focus back on the results when the details panel
 * closes. Opening sets the view model's selected message, then awaits the details load by the
 * row's message id. FocusResults aims at the first button inside the selected row's first cell and
 * falls back to the grid itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Result grid and dedicated details panel.</summary>
public partial class ReportsResultsView : UserControl
{
    /// <summary>Initializes <see cref="ReportsResultsView"/>.</summary>
    public ReportsResultsView()
    {
        InitializeComponent();
    }

    /// <summary>Restores keyboard focus after closing the details panel.</summary>
    public void FocusResults()
    {
        // Restore focus through the grid's current selected item and its Open control,
        // falling back to the grid itself.
        if (ResultsGrid.SelectedItem is MessageReportMessageRow selected)
        {
            // Scrolling the row into view plus a layout pass realizes it. A virtualized row that
            // is out of view has no cell content to search.
            ResultsGrid.ScrollIntoView(selected, ResultsGrid.Columns[0]);
            ResultsGrid.UpdateLayout();
            if (ResultsGrid.Columns[0].GetCellContent(selected) is { } content &&
                FindButton(content) is { } button)
            {
                Keyboard.Focus(button);
                return;
            }
        }
        Keyboard.Focus(ResultsGrid);
    }

    /// <summary>
    /// Depth-first search that checks the element itself before its children. It returns the first
    /// Button it meets, or null if the subtree has none.
    /// </summary>
    private static Button? FindButton(DependencyObject element)
    {
        if (element is Button result) return result;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            var found = FindButton(VisualTreeHelper.GetChild(element, index));
            if (found is not null) return found;
        }
        return null;
    }

    private void OnDetailsClosed(object? sender, EventArgs args) => FocusResults();

    private async void OnOpenMessage(object sender, RoutedEventArgs args)
    {
        if (DataContext is not ReportsViewModel viewModel) return;
        // Only a Button whose DataContext is a result row does anything. SelectedMessage is set
        // before the details load is awaited.
        if (sender is Button { DataContext: MessageReportMessageRow row })
        {
            viewModel.SelectedMessage = row;
            await viewModel.OpenMessageDetailsAsync(row.MessageId);
        }
    }
}
