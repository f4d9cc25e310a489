/*
 * Opens a modal lifecycle dialog for one account after checking the ManageAccounts permission. It
 * reads the account from the store and builds a view model that the dialog owns for its lifetime.
 * It then returns whatever result the view model reports through its Completed event.
 */
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Customers;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Views;

namespace Cyrilia.WhatsApp.Desktop.Services;

public sealed class AccountLifecycleDialogService(
    IAccountReadStore accounts,
    IExchangeAccountCatalogReader source,
    AccountLifecycleService lifecycle,
    AccountOperationLifecycleService operations,
    AccountLifecycleReviewService review,
    string operatorName,
    IOperationalAuthorizationPolicy authorization,
    ILogger<AccountLifecycleViewModel>? logger = null) : IAccountLifecycleDialogService
{
    public bool UseReplacementPresentation { get; set; } = true;

    public async Task<AccountLifecycleResult?> ShowAsync(long accountId)
    {
        if (!authorization.Authorize(OperationalOperation.ManageAccounts).Allowed)
        {
            throw new UnauthorizedAccessException();
        }
        // checked makes accountId = long.MaxValue throw OverflowException instead of wrapping. For
        // example, id 41 passes 42.
        var page = await accounts.ReadPageAsync(new AccountPageRequest(1, checked(accountId + 1),
            Visibility: AccountVisibility.All), default);
        // No match throws PREVIEW_STALE, and more than one match makes SingleOrDefault throw.
        var item = page.SingleOrDefault(candidate => candidate.NotificationAccountId == accountId)
            ?? throw new InvalidOperationException("PREVIEW_STALE");
        using var viewModel = new AccountLifecycleViewModel(item, accounts, source, lifecycle, operations,
            review, operatorName, authorization, logger);
        var window = !UseReplacementPresentation
            ? (Window)new AccountLifecycleWindow(viewModel)
            : new AccountLifecycleReviewWindow(viewModel);
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive);
        if (owner is not null) window.Owner = owner;
        AccountLifecycleResult? result = null;
        // Only the older window is closed here by setting DialogResult. The result stays null if
        // the dialog closes without Completed firing.
        viewModel.Completed += completed => { result = completed; if (!UseReplacementPresentation) window.DialogResult = true; };
        // The replacement window path skips this call.
        if (!UseReplacementPresentation) await viewModel.InitializeAsync();
        window.ShowDialog();
        return result;
    }
}
