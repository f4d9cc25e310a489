/*
 * Lets callers read account lifecycle review data only after they pass the ManageAccounts
 * authorization check. Each query is then passed unchanged to the review store. The check runs
 * before the store call, so a denied caller gets UnauthorizedAccessException and the store is
 * never queried.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed class AccountLifecycleReviewService
{
    private readonly IAccountLifecycleReviewStore _store;
    private readonly IOperationalAuthorizationPolicy _authorization;

    public AccountLifecycleReviewService(
        IAccountLifecycleReviewStore store,
        IOperationalAuthorizationPolicy authorization)
    { _store = store; _authorization = authorization; }

    /// <summary>
    /// Offset and pageSize go to the store exactly as given, so any paging bounds or validation are
    /// the store's.
    /// </summary>
    public async Task<IReadOnlyList<AccountImpactItem>> ReadPageAsync(
        long accountId,
        long? operationId,
        int offset,
        int pageSize,
        CancellationToken cancellationToken)
    {
        RequireAuthorized();
        return await _store.ReadPageAsync(accountId, operationId, offset, pageSize, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AccountOperationReviewSettings?> ReadOperationSettingsAsync(
        long accountId,
        long operationId,
        CancellationToken cancellationToken)
    {
        RequireAuthorized();
        return await _store.ReadOperationSettingsAsync(accountId, operationId, cancellationToken).ConfigureAwait(false);
    }

    private void RequireAuthorized()
    {
        var decision = _authorization.Authorize(OperationalOperation.ManageAccounts);
        // Only the policy's Allowed flag decides here, and the exception carries no reason code.
        if (!decision.Allowed) throw new UnauthorizedAccessException();
    }
}
