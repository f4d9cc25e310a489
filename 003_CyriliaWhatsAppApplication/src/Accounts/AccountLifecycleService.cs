/*
 * Previews and applies account lifecycle actions by running an authorization check and then
 * passing the request to the lifecycle store. Apply also receives the id of a preview. The request
 * carries the expected row version, the pending-work choice, the operator name and a reason. The
 * result reports success, replay, an error code, the operation id and a row version. Preview and
 * apply run the same check, so a request refused at preview is also refused at apply.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record AccountLifecycleRequest(
    Guid RequestId,
    AccountLifecycleAction Action,
    long AccountId,
    byte[] ExpectedRowVersion,
    ExchangeAccountCandidate? Target,
    PendingWorkChoice PendingChoice,
    RelinkActivationChoice? ActivationChoice,
    string OperatorName,
    string Reason);

public sealed record AccountLifecycleResult(
    bool Succeeded,
    bool WasReplay,
    string ErrorCode,
    long AccountId,
    long? OperationId,
    byte[] RowVersion)
{
    public bool SourceReviewRequired { get; init; }
    /// <summary>
    /// Defaults to an empty list whenever an initializer does not set it.
    /// </summary>
    public IReadOnlyList<string> ReviewCodes { get; init; } = Array.Empty<string>();
}

public sealed class AccountLifecycleService
{
    private readonly IAccountLifecycleStore _store;
    private readonly IOperationalAuthorizationPolicy _authorization;

    public AccountLifecycleService(IAccountLifecycleStore store, IOperationalAuthorizationPolicy authorization)
    { _store = store; _authorization = authorization; }

    public async Task<AccountLifecyclePreview> PreviewAsync(
        AccountLifecycleRequest request,
        CancellationToken cancellationToken)
    { RequireAuthorized(request); return await _store.PreviewAsync(request, cancellationToken).ConfigureAwait(false); }

    public async Task<AccountLifecycleResult> ApplyAsync(
        AccountLifecycleRequest request,
        Guid previewId,
        CancellationToken cancellationToken)
    { RequireAuthorized(request); return await _store.ApplyAsync(request, previewId, cancellationToken).ConfigureAwait(false); }

    private void RequireAuthorized(AccountLifecycleRequest request)
    {
        var decision = _authorization.Authorize(OperationalOperation.ManageAccounts);
        if (!decision.Allowed) throw new UnauthorizedAccessException(decision.ReasonCode);
        // Cancelling eligible pending work also requires SendMessages, so both permissions must
        // pass. Any other pending-work choice needs only ManageAccounts.
        if (request.PendingChoice == PendingWorkChoice.CancelEligible)
        {
            decision = _authorization.Authorize(OperationalOperation.SendMessages);
            if (!decision.Allowed) throw new UnauthorizedAccessException(decision.ReasonCode);
        }
    }
}
