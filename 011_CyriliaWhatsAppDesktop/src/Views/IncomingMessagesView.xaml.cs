using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class IncomingMessagesView : UserControl
{
    public IncomingMessagesView()
    {
        InitializeComponent();
    }

    // Start details only for the list selection itself. Child control
    // bubbles are ignored.
    private async void MessageSelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so a selector nested inside an item would otherwise trigger a
        // details load.
        if (!ReferenceEquals(sender, e.OriginalSource)) return;
        if (DataContext is IncomingMessagesViewModel model)
            await model.LoadSelectedDetailsAsync();
    }
}
