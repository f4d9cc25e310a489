/*
 * Messages page code-behind. It copies the grid's multi-selection into the view model and opens
 * the composer as a modal window owned by this page's window.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class MessagesView : UserControl
{
    public MessagesView()
    {
        InitializeComponent();
    }

    private void MessageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid || DataContext is not MessagesViewModel model) return;
        // Clearing and then re-adding rebuilds the list from the grid's full selection, not just
        // from the change that this event reports.
        model.SelectedMessages.Clear();
        foreach (var item in grid.SelectedItems.OfType<MessageRowViewModel>()) model.SelectedMessages.Add(item);
    }

    private void OpenMessageComposer(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MessagesViewModel vm) return;
        new MessageComposerWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
