using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class GroupDetailsView : UserControl
{
    public GroupDetailsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the delivery template editor for the selected group, except
    /// while the group or its delivery settings are busy.
    /// </summary>
    private async void EditDelivery(object sender, RoutedEventArgs e)
    {
        // Any missing group or settings, or any busy flag, makes the click a no-op.
        if (DataContext is not GroupsViewModel model ||
            model.SelectedGroup is not { } group ||
            model.DeliverySettings is not { } settings ||
            model.IsWorking || settings.IsBusy) return;
        await ContextualTemplateDialog.ShowForGroupAsync(
            this, settings, group.WhatsAppGroupId,
            "قالب الإرسال — " + group.GroupName);
    }

    private async void LoadDailyEntryLinks(object sender, RoutedEventArgs e)
    {
        // Does nothing when the data context is not a GroupsViewModel.
        if (DataContext is GroupsViewModel model)
            await model.LoadDailyEntryLinksAsync();
    }

    private void EditDailyEntry(object sender, RoutedEventArgs e)
    {
        // A link row is eligible only while the loaded links belong to
        // the selected group and the row is still among them.
        if (DataContext is not GroupsViewModel model ||
            model.DailyEntryRules is not { } rules || model.IsWorking ||
            model.LoadedDailyEntryGroupId !=
            model.SelectedGroup?.WhatsAppGroupId ||
            sender is not Button { Tag: DailyEntryRulesContext context } ||
            !model.DailyEntryLinks.Contains(context)) return;
        // The rules window is modal, so this handler returns only after it closes. The shared
        // rules model is reopened with this row's context each time.
        DailyEntryRulesView.Show(this, rules, context);
    }
}
