using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Outcome of a state check: a blocking code (null when the change may go ahead) and review codes.
/// </summary>
public sealed record ActionValidation(string? BlockingCode, IReadOnlyList<string> ReviewCodes);

/// <summary>
/// Preview and apply of an account lifecycle change. A preview fingerprints the account and its
/// pending work; apply runs only with an unexpired preview of the same request whose fingerprint
/// still matches, under the exclusive account-work lock.
/// </summary>
public abstract class AccountLifecycleStoreBase : IAccountLifecycleStore
{
    private readonly ISqlConnectionFactory _factory;
    private readonly ISqlCommandDialect _dialect;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly IExchangeAccountCatalogReader _source;
    private readonly AccountLifecycleImpactStore _impact;
    private readonly ConcurrentDictionary<Guid, (Guid RequestId, byte[] Fingerprint, DateTime ExpiresUtc)> _previews = new();

    protected AccountLifecycleStoreBase(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
        IOperationalAuthorizationPolicy authorization, IExchangeAccountCatalogReader source)
    {
        _factory = factory; _dialect = dialect; _authorization = authorization; _source = source;
        _impact = new AccountLifecycleImpactStore(factory, dialect);
    }

    protected virtual Task<IReadOnlyList<AccountOperationActivationCapture>> PrepareChangeAsync(AccountLifecycleRequest request,
        CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<AccountOperationActivationCapture>>([]);

    protected abstract void ValidateAction(AccountLifecycleRequest request);

    protected abstract Task<ActionValidation> ValidateStateAsync(DbConnection connection, DbTransaction? transaction,
        AccountLifecycleRequest request, CancellationToken cancellationToken);

    protected abstract Task<AccountLifecycleResult> ApplyChangeAsync(DbConnection connection, DbTransaction? transaction,
        AccountLifecycleRequest request, CancellationToken cancellationToken);

    public async Task<AccountLifecyclePreview> PreviewAsync(AccountLifecycleRequest request, CancellationToken cancellationToken)
    {
        Authorize();
        ValidateAction(request);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection, transaction, _dialect, cancellationToken).ConfigureAwait(false);
        var items = await _impact.ReadItemsAsync(connection, transaction, request.AccountId, null, cancellationToken).ConfigureAwait(false);
        var validation = await ValidateStateAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        var fingerprint = await _impact.FingerprintAsync(connection, transaction, request.AccountId, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        var preview = new AccountLifecyclePreview(Guid.NewGuid(), DateTime.UtcNow + AccountLifecyclePolicy.PreviewLifetime,
            AccountLifecycleImpactStore.Summarize(items), validation.BlockingCode, validation.ReviewCodes);
        _previews[preview.PreviewId] = (request.RequestId, fingerprint, preview.ExpiresUtc);
        return preview;
    }

    public async Task<AccountLifecycleResult> ApplyAsync(AccountLifecycleRequest request, Guid previewId, CancellationToken cancellationToken)
    {
        Authorize();
        ValidateAction(request);
        // A preview is used once, for the request it was made for.
        if (!_previews.TryRemove(previewId, out var preview) || preview.RequestId != request.RequestId || preview.ExpiresUtc < DateTime.UtcNow)
            return Failed(request, "PREVIEW_STALE");
        if (request.Target is { } target
            && await _source.ReadByKeyAsync(target.SourceIdentity, target.SourceSchema, target.SourceAccountKey, cancellationToken).ConfigureAwait(false) is null)
            return Failed(request, "SOURCE_UNAVAILABLE");
        // Source reads finish before the transaction opens.
        var captures = await PrepareChangeAsync(request, cancellationToken).ConfigureAwait(false);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection, transaction, _dialect, cancellationToken, true).ConfigureAwait(false);
        var fingerprint = await _impact.FingerprintAsync(connection, transaction, request.AccountId, cancellationToken).ConfigureAwait(false);
        if (!fingerprint.AsSpan().SequenceEqual(preview.Fingerprint)) return Failed(request, "PREVIEW_STALE");
        var validation = await ValidateStateAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        if (validation.BlockingCode is not null) return Failed(request, validation.BlockingCode);
        if (request.PendingChoice == PendingWorkChoice.CancelEligible)
            foreach (var item in await _impact.ReadItemsAsync(connection, transaction, request.AccountId, null, cancellationToken).ConfigureAwait(false))
                if (item.Kind == AccountWorkKind.OutboundMessage && item.CanCancel)
                    await OutboundCancellation.CancelAsync(connection, transaction, _dialect, item.WorkId, request.OperatorName,
                        request.Reason, cancellationToken).ConfigureAwait(false);
        var result = await ApplyChangeAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        // A failed change returns without commit, so nothing above is kept.
        if (!result.Succeeded) return result;
        await AccountOperationActivationStore.SaveAsync(connection, transaction, _dialect, captures, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return result with { ReviewCodes = validation.ReviewCodes };
    }

    private void Authorize()
    {
        var decision = _authorization.Authorize(OperationalOperation.ManageAccounts);
        if (!decision.Allowed) throw new UnauthorizedAccessException(decision.ReasonCode);
    }

    private static AccountLifecycleResult Failed(AccountLifecycleRequest request, string code) =>
        new(false, false, code, request.AccountId, null, null);
}
