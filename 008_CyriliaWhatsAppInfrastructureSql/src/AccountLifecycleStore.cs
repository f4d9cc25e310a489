/*
 * Handles account lifecycle changes against the product database as overrides of
 * AccountLifecycleStoreBase. Relink and other source changes must name a target source account,
 * pass source-identity and dependency checks, and are written by AccountSourceChangeStore. Restore
 * stays local and runs as one SQL batch that undeletes the account, disables it and its operation
 * settings, and records binding history around a new revision. Relinks that keep activation
 * capture current activation data through a shared AccountOperationActivationStore; every other
 * request uses the base preparation.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Domain;
using static Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb.TemplateSql;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class AccountLifecycleStore : AccountLifecycleStoreBase
{
    private readonly ISqlCommandDialect _dialect;
    private readonly AccountOperationActivationStore _activation;

    public AccountLifecycleStore(
        ISqlConnectionFactory factory, ISqlCommandDialect dialect,
        IOperationalAuthorizationPolicy authorization, IExchangeAccountCatalogReader source,
        IAccountOperationActivationSource? activationSource = null)
        : base(factory, dialect, authorization, source)
    {
        _dialect = dialect;
        // The activation store shares this store's connection factory and dialect;
        // activationSource is optional and may be null.
        _activation = new(factory, dialect, activationSource);
    }

    /// <summary>
    /// Only Relink with the Keep choice asks the activation store for captures, passing the
    /// account, the target and null for the two middle arguments; all other requests defer to the
    /// base.
    /// </summary>
    protected override Task<IReadOnlyList<AccountOperationActivationCapture>> PrepareChangeAsync(AccountLifecycleRequest request,
        CancellationToken cancellationToken) =>
        request.Action == AccountLifecycleAction.Relink && request.ActivationChoice == RelinkActivationChoice.Keep
            ? _activation.PrepareAsync(request.AccountId, null, null, request.Target, cancellationToken)
            : base.PrepareChangeAsync(request, cancellationToken);

    /// <summary>
    /// A non-restore target must pass ValidateCandidate, have a positive ExchangeAccountId, and
    /// have a SourceAccountKey equal to that id in invariant text; for example, id 42 needs key
    /// "42". The thrown message is the validator's error, or INVALID_SOURCE_KEY when only the key
    /// check fails. Restore must carry no target.
    /// </summary>
    protected override void ValidateAction(AccountLifecycleRequest request)
    {
        if (request.Action != AccountLifecycleAction.Restore)
        {
            var error = AccountSourceIdentity.ValidateCandidate(request.Target!);
            if (error is not null || request.Target!.ExchangeAccountId <= 0
                || request.Target.SourceAccountKey != request.Target.ExchangeAccountId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw new ArgumentException(error ?? "INVALID_SOURCE_KEY");
        }
        else if (request.Target is not null) throw new ArgumentException("RESTORE_MUST_BE_LOCAL");
    }

    protected override async Task<ActionValidation> ValidateStateAsync(DbConnection connection, DbTransaction? transaction,
        AccountLifecycleRequest request, CancellationToken cancellationToken)
    {
        // Restore has no state checks here: there is no blocking error and the issue list is
        // empty.
        if (request.Action == AccountLifecycleAction.Restore) return new(null, []);
        // A source validation error returns before dependencies are read.
        var sourceError = await new AccountSourceChangeStore(_dialect).ValidateAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        if (sourceError is not null) return new(sourceError, []);
        var issues = await AccountRelinkDependencyGuard.ReadAsync(connection, transaction, _dialect, request.AccountId, request.Target!,
            cancellationToken).ConfigureAwait(false);
        // The blocking code is null under Disable and otherwise the first active issue's code. The
        // second value lists every distinct issue code either way.
        return new(request.ActivationChoice == RelinkActivationChoice.Disable ? null : issues.FirstOrDefault(issue => issue.IsActive)?.Code,
            issues.Select(issue => issue.Code).Distinct().ToArray());
    }

    protected override async Task<AccountLifecycleResult> ApplyChangeAsync(DbConnection connection, DbTransaction? transaction,
        AccountLifecycleRequest request, CancellationToken cancellationToken)
    {
        if (request.Action != AccountLifecycleAction.Restore)
            return await new AccountSourceChangeStore(_dialect).ApplyAsync(connection, transaction, request, cancellationToken).ConfigureAwait(false);
        // When the account is not soft-deleted, the batch selects a NULL binary(8) and stops.
        // Otherwise it writes a BeforeRestore history row if the current revision has none, then
        // clears the deletion and turns off IsEnabled and AutoReplyEnabled. It increments
        // BindingRevision and disables the enabled operation settings. Last, it logs a Restore row
        // for the new revision, marked unverified, and returns RowVer.
        using var command = Command(connection, transaction, _dialect, """
IF NOT EXISTS (
    SELECT 1 FROM dbo.NotificationAccount
    WHERE NotificationAccountId = @Account AND DeletedUtc IS NOT NULL)
BEGIN
    SELECT CAST(NULL AS binary(8));
    RETURN;
END;

-- Imported accounts may not have generated work or a history row yet.
INSERT dbo.AccountBindingHistory
    (AccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,
     ExchangeAccountId, AccountNumber, AccountName, IsSourceVerified, ChangeReason, OperatorName)
SELECT a.NotificationAccountId, a.BindingRevision, a.SourceIdentity, a.SourceSchema,
    a.SourceAccountKey, a.ExchangeAccountId, a.AccountNumber, a.AccountName,
    0, N'BeforeRestore', @Actor
FROM dbo.NotificationAccount a
WHERE a.NotificationAccountId = @Account AND NOT EXISTS (
    SELECT 1 FROM dbo.AccountBindingHistory h
    WHERE h.AccountId = a.NotificationAccountId AND h.BindingRevision = a.BindingRevision);

UPDATE dbo.NotificationAccount
SET DeletedUtc = NULL, DeletedBy = NULL, IsEnabled = 0, AutoReplyEnabled = 0,
    BindingRevision = BindingRevision + 1, UpdatedUtc = SYSUTCDATETIME()
WHERE NotificationAccountId = @Account;

UPDATE dbo.AccountOperationSetting
SET IsEnabled = 0, UpdatedUtc = SYSUTCDATETIME()
WHERE NotificationAccountId = @Account AND IsEnabled = 1;

INSERT dbo.AccountBindingHistory
    (AccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,
     ExchangeAccountId, AccountNumber, AccountName, IsSourceVerified, ChangeReason, OperatorName)
SELECT NotificationAccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,
    ExchangeAccountId, AccountNumber, AccountName, 0, N'Restore', @Actor
FROM dbo.NotificationAccount WHERE NotificationAccountId = @Account;

SELECT RowVer FROM dbo.NotificationAccount WHERE NotificationAccountId = @Account;
""",
            [("Account", DbType.Int64, request.AccountId), ("Actor", DbType.String, request.OperatorName)]);
        // The NULL from the early exit is not a byte[], so the result is ACCOUNT_NOT_DELETED with
        // no version.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not byte[] version)
            return new(false, false, "ACCOUNT_NOT_DELETED", request.AccountId, null, null);
        // Success returns the new row version and sets SourceReviewRequired, matching the
        // unverified Restore history row.
        return new(true, false, null, request.AccountId, null, version) { SourceReviewRequired = true };
    }
}
