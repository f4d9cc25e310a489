/*
 * Code-behind for the account editor, whose buttons carry the row, operation or group they act on
 * in their Tag. Each handler first checks that the DataContext is an AccountsViewModel, that the
 * editor is idle and that the tagged item still belongs to the current details. It then asks
 * before reloading a conflicting setting, closes the host window, or opens either the daily-entry
 * rules view or a contextual template dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountsEditorView : UserControl
{
    public AccountsEditorView()
    {
        InitializeComponent();
    }

    private async void ReloadConflictedSetting(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the tagged row is marked HasConflict.
        if (DataContext is not AccountsViewModel viewModel
            || viewModel.IsEditorBusy
            || sender is not Button { Tag: EditableRowViewModel { HasConflict: true } row })
        {
            return;
        }

        // The prompt's default result is Cancel, so the reload runs only after an explicit OK.
        if (ApplicationMessageBox.Show(
                Window.GetWindow(this),
                ReplacementText.C2ReloadHint,
                ReplacementText.C2Reload,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel) == MessageBoxResult.OK)
        {
            await viewModel.ReloadRowAsync(row);
        }
    }

    private void CloseEditor(object sender, RoutedEventArgs e)
    {
        // Closing is skipped while the editor is busy, matching the Closing guard that
        // AccountsView puts on the host window.
        if (DataContext is not AccountsViewModel { IsEditorBusy: false })
        {
            return;
        }

        Window.GetWindow(this)?.Close();
    }

    private async void EditOperationTemplate(object sender, RoutedEventArgs e)
    {
        // Operations without a positive setting id are ignored, and so are operations no longer in
        // Details.Operations. The "!= true" check also rejects a null Details.
        if (DataContext is not AccountsViewModel viewModel
            || viewModel.IsEditorBusy
            || sender is not Button { Tag: EditableAccountOperationViewModel operation }
            || operation.AccountOperationSettingId <= 0
            || viewModel.Details?.Operations.Contains(operation) != true)
        {
            return;
        }

        // DailyEntry operations go to the rules view keyed by the account with a null group link
        // id, unlike EditGroupDailyEntry, which passes the group's link id.
        if (operation.OperationCode == "DailyEntry"
            && viewModel.DailyEntryRules is { } rules
            && viewModel.SelectedAccount is { } account)
        {
            DailyEntryRulesView.Show(
                this,
                rules,
                new(account.NotificationAccountId, null, account.AccountName));
            return;
        }

        // Every other operation needs the delivery-settings editor; without one the click does
        // nothing.
        if (viewModel.DeliverySettings is not { } editor)
        {
            return;
        }

        // The key pairs the AccountOperation producer kind with the setting id, and
        // ContextualTemplateDialog looks up the template sources for that key.
        await ContextualTemplateDialog.ShowAsync(
            this,
            editor,
            new(Application.Messaging.TemplateProducerKind.AccountOperation, operation.AccountOperationSettingId),
            $"قالب إرسال العملية — {operation.OperationCode}");
    }

    private void EditGroupDailyEntry(object sender, RoutedEventArgs e)
    {
        // Opening needs rules, a selected account, an idle editor and a group still listed in
        // Details.Groups; any missing piece makes the click a no-op.
        if (DataContext is not AccountsViewModel viewModel
            || viewModel.DailyEntryRules is not { } rules
            || viewModel.SelectedAccount is not { } account
            || viewModel.IsEditorBusy
            || sender is not Button { Tag: EditableAccountGroupViewModel group }
            || viewModel.Details?.Groups.Contains(group) != true)
        {
            return;
        }

        // The key carries both the account id and the group link id, and the title joins the
        // account and group names.
        DailyEntryRulesView.Show(
            this,
            rules,
            new(account.NotificationAccountId, group.AccountGroupLinkId, $"{account.AccountName} — {group.GroupName}"));
    }
}
