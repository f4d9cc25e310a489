/*
 * Code-behind for the account editor panel, with button handlers that close the hosting window or
 * open a dialog for one operation or one group row. Every handler does nothing while the shared
 * AccountsViewModel reports the editor busy. Operation rows with code "DailyEntry" open the
 * daily-entry rules dialog for the whole account, and other operations open the contextual
 * template dialog. Group rows always open the daily-entry rules dialog scoped to that group.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountsEditorView : UserControl
{
    public AccountsEditorView() => InitializeComponent();

    private void CloseEditor(object sender, RoutedEventArgs e)
    {
        if (DataContext is AccountsViewModel model && !model.IsEditorBusy)
        {
            Window.GetWindow(this)?.Close();
        }
    }

    private async void EditOperationTemplate(object sender, RoutedEventArgs e)
    {
        // The clicked row must still belong to the current Details.Operations list and carry a
        // positive setting id, otherwise the click is ignored.
        if (DataContext is not AccountsViewModel model
            || model.IsEditorBusy
            || (sender as Button)?.Tag is not EditableAccountOperationViewModel produced
            || produced.AccountOperationSettingId <= 0
            || model.Details?.Operations.Contains(produced) != true)
        {
            return;
        }

        // Daily-entry operations go to the rules dialog with null as the group link id, so the
        // rules apply to the account as a whole.
        if (produced.OperationCode == "DailyEntry" && model.DailyEntryRules is { } rulesModel && model.SelectedAccount is { } account)
        {
            DailyEntryRulesView.Show(this, rulesModel, new(account.NotificationAccountId, null, account.AccountName));
            return;
        }

        // Without delivery settings there is nothing to bind a template to, so the click is
        // ignored.
        if (model.DeliverySettings is not { } delivery)
        {
            return;
        }

        await ContextualTemplateDialog.ShowAsync(
            this,
            delivery,
            new(TemplateProducerKind.AccountOperation, produced.AccountOperationSettingId),
            $"قالب إرسال العملية — {produced.OperationCode}");
    }

    private void EditGroupDailyEntry(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountsViewModel model
            || model.DailyEntryRules is not { } rule
            || model.SelectedAccount is not { } account
            || model.IsEditorBusy
            || (sender as Button)?.Tag is not EditableAccountGroupViewModel link
            || model.Details?.Groups.Contains(link) != true)
        {
            return;
        }

        // The context carries the group link id, and its title joins the account and group names,
        // e.g. "Main — Sales".
        DailyEntryRulesView.Show(this, rule, new(
            account.NotificationAccountId,
            link.AccountGroupLinkId,
            account.AccountName + " — " + link.GroupName));
    }
}
