/*
 * Preview stores an expected state in process memory, and apply checks the database against it
 * before changing anything. PreviewAsync validates the operation under the account-work guard,
 * reads the impact items and an account fingerprint, commits, and stores the request id,
 * fingerprint and expiry under a new preview id. ApplyAsync removes that entry, validates and
 * fingerprints again in a serializable transaction, cancels eligible outbound messages when asked,
 * then hands the change to AccountOperationMutationStore and commits only on success. Because
 * previews live only in this instance's memory, they do not survive a restart and are not shared
 * across instances.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Preview and apply of removing, restoring, copying or moving one account operation, like
/// AccountLifecycleStoreBase: apply needs an unexpired preview of the same request whose account
/// fingerprint still matches, and runs under the exclusive account-work lock.
/// </summary>
public sealed class AccountOperationLifecycleStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
    IOperationalAuthorizationPolicy authorization) : IAccountOperationLifecycleStore
{
    /// <summary>
    /// Preview and apply both compute fingerprints through this one helper, so the bytes they
    /// produce can be compared.
    /// </summary>
    private readonly AccountLifecycleImpactStore _impact = new(factory, dialect);
    /// <summary>
    /// Keyed by preview id. The concurrent dictionary lets parallel preview and apply calls add and
    /// remove entries safely.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Guid RequestId, byte[] Fingerprint, DateTime ExpiresUtc)> _previews = new();

    public async Task<AccountLifecyclePreview> PreviewAsync(AccountOperationRequest request, CancellationToken cancellationToken)
    {
        // Authorization runs before any database work.
        Authorize();
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // The snapshot is read inside the transaction after entering the account-work guard.
        await AccountWorkGuard.EnterAsync(connection, transaction, dialect, cancellationToken).ConfigureAwait(false);
        var (accountId, blocking) = await ValidateAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        // When the operation is not found, items and fingerprint are empty, and the preview still
        // returns, carrying the blocking code.
        var items = accountId is null ? [] : await _impact.ReadItemsAsync(connection, transaction, accountId.Value, request.OperationId, cancellationToken).ConfigureAwait(false);
        var fingerprint = accountId is null ? [] : await _impact.FingerprintAsync(connection, transaction, accountId.Value, cancellationToken).ConfigureAwait(false);
        // The commit releases the locks taken by ValidateAsync's UPDLOCK/HOLDLOCK reads before the
        // preview is returned.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Expiry is the UTC time now plus PreviewLifetime.
        var preview = new AccountLifecyclePreview(Guid.NewGuid(), DateTime.UtcNow + AccountLifecyclePolicy.PreviewLifetime,
            AccountLifecycleImpactStore.Summarize(items), blocking, []);
        _previews[preview.PreviewId] = (request.RequestId, fingerprint, preview.ExpiresUtc);
        return preview;
    }

    public async Task<AccountLifecycleResult> ApplyAsync(AccountOperationRequest request, Guid previewId, CancellationToken cancellationToken)
    {
        Authorize();
        // A preview is used once, for the request it was made for.
        if (!_previews.TryRemove(previewId, out var preview) || preview.RequestId != request.RequestId || preview.ExpiresUtc < DateTime.UtcNow)
            return new(false, false, "PREVIEW_STALE", 0, request.OperationId, null);
        // From here on, the preview is already removed, so any failed apply needs a new preview.
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // Apply enters the guard with the extra true argument, unlike PreviewAsync.
        await AccountWorkGuard.EnterAsync(connection, transaction, dialect, cancellationToken, true).ConfigureAwait(false);
        var (accountId, blocking) = await ValidateAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        // Early returns leave the transaction uncommitted, so disposal rolls it back.
        if (accountId is not long sourceAccountId || blocking is not null)
            return new(false, false, blocking ?? "OPERATION_NOT_FOUND", accountId ?? 0, request.OperationId, null);
        // A fingerprint that differs from the preview's in any byte means the account's impact
        // changed since preview.
        var fingerprint = await _impact.FingerprintAsync(connection, transaction, sourceAccountId, cancellationToken).ConfigureAwait(false);
        if (!fingerprint.AsSpan().SequenceEqual(preview.Fingerprint))
            return new(false, false, "PREVIEW_STALE", sourceAccountId, request.OperationId, null);
        // With CancelEligible, every outbound item marked CanCancel is cancelled in this
        // transaction. A false result from CancelAsync, meaning the message is no longer
        // cancellable, is ignored and the mutation still runs.
        if (request.PendingChoice == PendingWorkChoice.CancelEligible)
            foreach (var item in await _impact.ReadItemsAsync(connection, transaction, sourceAccountId, request.OperationId, cancellationToken).ConfigureAwait(false))
                if (item.Kind == AccountWorkKind.OutboundMessage && item.CanCancel)
                    await OutboundCancellation.CancelAsync(connection, transaction, dialect, item.WorkId, request.OperatorName, request.Reason,
                        cancellationToken).ConfigureAwait(false);
        // The mutation shares the transaction, so the cancellations and the change commit together
        // or not at all.
        var result = await new AccountOperationMutationStore(dialect).ApplyAsync(connection, transaction, request, sourceAccountId, cancellationToken)
            .ConfigureAwait(false);
        // A failed mutation returns without commit, which rolls back the cancellations as well.
        if (!result.Succeeded) return result;
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>The operation's account, and a blocking code when the operation or target account
    /// changed since they were read, or a copy/move names no target.</summary>
    private async Task<(long? AccountId, string? Blocking)> ValidateAsync(DbConnection connection, DbTransaction transaction,
        AccountOperationRequest request, CancellationToken cancellationToken)
    {
        // UPDLOCK with HOLDLOCK keeps the operation row locked until the transaction ends, so its
        // RowVer cannot change between this check and the mutation.
        var operation = (await StoreSql.ListAsync(connection, transaction, dialect,
            "SELECT NotificationAccountId, RowVer FROM dbo.AccountOperationSetting WITH (UPDLOCK, HOLDLOCK) WHERE AccountOperationSettingId = @Operation;",
            r => (Account: r.Long("NotificationAccountId")!.Value, RowVersion: r.Bytes("RowVer")!), cancellationToken,
            ("Operation", DbType.Int64, request.OperationId)).ConfigureAwait(false)).ToArray();
        if (operation.Length == 0) return (null, "OPERATION_NOT_FOUND");
        // A differing row version means the operation changed after the caller read it.
        if (!operation[0].RowVersion.AsSpan().SequenceEqual(request.ExpectedRowVersion)) return (operation[0].Account, "CONCURRENCY_CONFLICT");
        if (request.Action is AccountOperationAction.Copy or AccountOperationAction.Move)
        {
            // Only copy and move need a target; other actions skip this block.
            if (request.TargetAccountId is not long target) return (operation[0].Account, "TARGET_ACCOUNT_REQUIRED");
            // A missing or deleted target reads as null, and both that and a missing expected
            // target version are reported as CONCURRENCY_CONFLICT.
            var version = await StoreSql.ScalarAsync(connection, transaction, dialect,
                "SELECT RowVer FROM dbo.NotificationAccount WITH (UPDLOCK, HOLDLOCK) WHERE NotificationAccountId = @Target AND DeletedUtc IS NULL;",
                cancellationToken, ("Target", DbType.Int64, target)).ConfigureAwait(false) as byte[];
            if (version is null || request.ExpectedTargetRowVersion is null || !version.AsSpan().SequenceEqual(request.ExpectedTargetRowVersion))
                return (operation[0].Account, "CONCURRENCY_CONFLICT");
        }
        return (operation[0].Account, null);
    }

    /// <summary>
    /// Throws rather than returning a result, so a denied caller gets UnauthorizedAccessException
    /// carrying the policy's reason code and no preview or apply starts.
    /// </summary>
    private void Authorize()
    {
        var decision = authorization.Authorize(OperationalOperation.ManageAccounts);
        if (!decision.Allowed) throw new UnauthorizedAccessException(decision.ReasonCode);
    }
}
