/*
 * Checks the caller's operational permissions before each account lifecycle preview or apply call,
 * then hands the request unchanged to the lifecycle store. Both entry points run the same check
 * first, so a denied caller gets UnauthorizedAccessException and the store is never called. Apply
 * passes previewId straight through to the store.
 */
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Ports;
namespace Cyrilia.WhatsApp.Application.Accounts;
public sealed class AccountOperationLifecycleService
{
    private readonly IAccountOperationLifecycleStore _store; private readonly IOperationalAuthorizationPolicy _authorization;
    public AccountOperationLifecycleService(IAccountOperationLifecycleStore store, IOperationalAuthorizationPolicy authorization) { _store = store; _authorization = authorization; }
    public Task<AccountLifecyclePreview> PreviewAsync(AccountOperationRequest request, CancellationToken cancellationToken) { RequireAuthorized(request); return _store.PreviewAsync(request, cancellationToken); }
    public Task<AccountLifecycleResult> ApplyAsync(AccountOperationRequest request, Guid previewId, CancellationToken cancellationToken) { RequireAuthorized(request); return _store.ApplyAsync(request, previewId, cancellationToken); }
    private void RequireAuthorized(AccountOperationRequest request)
    {
        var decision = _authorization.Authorize(OperationalOperation.ManageAccounts);
        if (!decision.Allowed) throw new System.UnauthorizedAccessException(decision.ReasonCode);
        // Cancelling eligible pending work also needs SendMessages permission. The reason code of
        // whichever permission is denied first becomes the exception message.
        if (request.PendingChoice == PendingWorkChoice.CancelEligible)
        {
            decision = _authorization.Authorize(OperationalOperation.SendMessages);
            if (!decision.Allowed) throw new System.UnauthorizedAccessException(decision.ReasonCode);
        }
    }
}
