/*
 * Button handlers for a group settings panel whose data context is a GroupsViewModel: one opens
 * the delivery-template dialog for the selected group, one loads the daily-entry links, and one
 * opens the rules view for a clicked link. Each handler returns silently when the context or the
 * state it needs is missing.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class GroupDetailsView : UserControl
{
    public GroupDetailsView()
    {
        InitializeComponent();
    }

    private async void EditDelivery(object sender, RoutedEventArgs e)
    {
        // Returns when no group is selected or the model or delivery settings are busy, so the
        // dialog never opens over work still in progress.
        if (DataContext is not GroupsViewModel { SelectedGroup: { } group } model
            || model.DeliverySettings is not { } settings
            || model.IsWorking || settings.IsBusy) return;
        await ContextualTemplateDialog.ShowForGroupAsync(
            this, settings, group.WhatsAppGroupId, $"قالب الإرسال — {group.GroupName}");
    }

    private async void LoadDailyEntryLinks(object sender, RoutedEventArgs e)
    {
        if (DataContext is GroupsViewModel model)
            await model.LoadDailyEntryLinksAsync();
    }

    private void EditDailyEntry(object sender, RoutedEventArgs e)
    {
        // Opens rules only when the loaded links belong to the selected group and the clicked link
        // is still in that list, so a stale button cannot edit another group's rules.
        if (DataContext is not GroupsViewModel model || model.DailyEntryRules is not { } rules || model.IsWorking
            || model.LoadedDailyEntryGroupId != model.SelectedGroup?.WhatsAppGroupId
            || sender is not Button { Tag: DailyEntryRulesContext link } || !model.DailyEntryLinks.Contains(link))
            return;
        DailyEntryRulesView.Show(this, rules, link);
    }
}
