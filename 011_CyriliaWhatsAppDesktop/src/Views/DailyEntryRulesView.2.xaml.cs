/*
 * Hosts the daily-entry rules editor in a modal window. Show ties the view model's lifecycle to
 * the window: it opens with the given context on load, closes when the window closes, and closing
 * is blocked while saving.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class DailyEntryRulesView : UserControl
{
    public DailyEntryRulesView() => InitializeComponent();

    private void CloseEditor(object sender, RoutedEventArgs e)
    {
        // The close button does nothing while a save is in progress.
        if (DataContext is DailyEntryRulesViewModel model && !model.IsSaving) Window.GetWindow(this)?.Close();
    }

    public static void Show(FrameworkElement owner, DailyEntryRulesViewModel model, DailyEntryRulesContext context)
    {
        var window = new Window
        {
            Title = "تخصيص إرسال اليومية",
            Content = new DailyEntryRulesView { DataContext = model },
            Owner = Window.GetWindow(owner),
            Width = Math.Min(760, SystemParameters.WorkArea.Width),
            Height = Math.Min(680, SystemParameters.WorkArea.Height),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.Closing += delegate(object _, CancelEventArgs e) { e.Cancel = model.IsSaving; };
        // Close on the model runs after every window close, whichever way it was closed.
        window.Closed += delegate { model.Close(); };
        // Opening waits for Loaded, so the context is loaded into an already visible dialog.
        window.Loaded += async delegate { await model.OpenAsync(context); };
        window.ShowDialog();
    }
}
