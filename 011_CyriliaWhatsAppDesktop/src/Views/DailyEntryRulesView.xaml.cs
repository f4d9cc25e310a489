/*
 * Shows the daily-entry rules editor in a modal window built by the static Show around a new view
 * bound to the given model. Once the window loads, the model opens the supplied context. Closing
 * is refused while the model is saving, and the model's Close runs after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class DailyEntryRulesView : UserControl
{
    public DailyEntryRulesView()
    {
        InitializeComponent();
    }

    private void CloseEditor(object sender, RoutedEventArgs e)
    {
        // Cancel is deliberately inert while a save is in progress.
        if (DataContext is not DailyEntryRulesViewModel model || model.IsSaving)
            return;
        Window.GetWindow(this)?.Close();
    }

    public static void Show(
        FrameworkElement owner,
        DailyEntryRulesViewModel model,
        DailyEntryRulesContext context)
    {
        var window = new HandyControl.Controls.Window
        {
            Title = "تخصيص إرسال اليومية",
            Owner = Window.GetWindow(owner),
            Content = new DailyEntryRulesView { DataContext = model },
            Width = Math.Min(760, SystemParameters.WorkArea.Width),
            Height = Math.Min(680, SystemParameters.WorkArea.Height),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        window.Closing += (_, e) =>
        {
            // Setting Cancel from IsSaving keeps the window open during a save. CloseEditor makes
            // the same check, so neither path can interrupt a save.
            e.Cancel = model.IsSaving;
        };
        window.Closed += (_, _) =>
        {
            model.Close();
        };
        window.Loaded += async (_, _) =>
        {
            await model.OpenAsync(context, default);
        };
        window.ShowDialog();
    }
}
