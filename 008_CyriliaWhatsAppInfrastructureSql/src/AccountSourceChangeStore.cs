using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Relinks an account to another source account or refreshes its source data, keeping the binding
/// history. A relink moves the account to the next binding revision.
/// </summary>
internal sealed class AccountSourceChangeStore(ISqlCommandDialect dialect)
{
    internal async Task<string?> ValidateAsync(DbConnection connection, DbTransaction? transaction,
        AccountLifecycleRequest request, CancellationToken cancellationToken)
    {
        var target = request.Target!;
        using var command = TemplateSql.Command(connection, transaction, dialect, """
SELECT CASE WHEN a.DeletedUtc IS NOT NULL THEN N'ACCOUNT_DELETED'
    WHEN a.RowVer <> @Version THEN N'PREVIEW_STALE'
    WHEN @Relink = 0 AND (ISNULL(a.SourceIdentity, N'') <> @Identity OR ISNULL(a.SourceSchema, N'') <> @Schema
        OR ISNULL(a.SourceAccountKey, N'') <> @Key) THEN N'SOURCE_REVIEW_REQUIRED'
    WHEN EXISTS (SELECT 1 FROM dbo.NotificationAccount other WHERE other.NotificationAccountId <> a.NotificationAccountId
        AND other.DeletedUtc IS NULL AND other.SourceIdentity = @Identity AND other.SourceSchema = @Schema
        AND other.SourceAccountKey = @Key) THEN N'SOURCE_ALREADY_LINKED' ELSE N'' END
FROM dbo.NotificationAccount a WHERE a.NotificationAccountId = @Account;
""", ("Version", DbType.Binary, request.ExpectedRowVersion), ("Relink", DbType.Boolean, request.Action == AccountLifecycleAction.Relink),
            ("Identity", DbType.String, target.SourceIdentity), ("Schema", DbType.String, target.SourceSchema),
            ("Key", DbType.String, target.SourceAccountKey), ("Account", DbType.Int64, request.AccountId));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        if (value is null or DBNull) return "ACCOUNT_NOT_FOUND";
        return (string)value is { Length: > 0 } error ? error : null;
    }

    internal async Task<AccountLifecycleResult> ApplyAsync(DbConnection connection, DbTransaction? transaction,
        AccountLifecycleRequest request, CancellationToken cancellationToken)
    {
        var target = request.Target!;
        // The revision in force before a relink gets its history row first; the new revision's row
        // is written after the update. Choosing Disable leaves every operation disabled.
        using var command = TemplateSql.Command(connection, transaction, dialect, """
INSERT dbo.AccountBindingHistory
    (AccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,
     ExchangeAccountId, AccountNumber, AccountName, IsSourceVerified, ChangeReason, OperatorName)
SELECT a.NotificationAccountId, a.BindingRevision, a.SourceIdentity, a.SourceSchema,
    a.SourceAccountKey, a.ExchangeAccountId, a.AccountNumber, a.AccountName, 0, N'BeforeRelink', @Actor
FROM dbo.NotificationAccount a
WHERE @Relink = 1 AND a.NotificationAccountId = @Account AND NOT EXISTS (
    SELECT 1 FROM dbo.AccountBindingHistory h
    WHERE h.AccountId = a.NotificationAccountId AND h.BindingRevision = a.BindingRevision);

UPDATE dbo.NotificationAccount
SET SourceIdentity = @Identity, SourceSchema = @Schema, SourceAccountKey = @Key, ExchangeAccountId = @Exchange,
    AccountNumber = @Number, AccountName = @Name, BindingRevision = BindingRevision + @Relink, UpdatedUtc = SYSUTCDATETIME()
WHERE NotificationAccountId = @Account AND RowVer = @Version AND DeletedUtc IS NULL;
IF @@ROWCOUNT = 0
BEGIN
    SELECT CAST(NULL AS binary(8));
    RETURN;
END;

UPDATE dbo.AccountOperationSetting SET IsEnabled = 0, UpdatedUtc = SYSUTCDATETIME()
WHERE NotificationAccountId = @Account AND IsEnabled = 1 AND @Disable = 1;

DELETE h FROM dbo.AccountBindingHistory h JOIN dbo.NotificationAccount a
    ON h.AccountId = a.NotificationAccountId AND h.BindingRevision = a.BindingRevision
WHERE a.NotificationAccountId = @Account;
INSERT dbo.AccountBindingHistory
    (AccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,
     ExchangeAccountId, AccountNumber, AccountName, IsSourceVerified, ChangeReason, OperatorName)
SELECT NotificationAccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,
    ExchangeAccountId, AccountNumber, AccountName, 1, @Reason, @Actor
FROM dbo.NotificationAccount WHERE NotificationAccountId = @Account;

SELECT RowVer FROM dbo.NotificationAccount WHERE NotificationAccountId = @Account;
""", ("Actor", DbType.String, request.OperatorName), ("Relink", DbType.Int32, request.Action == AccountLifecycleAction.Relink ? 1 : 0),
            ("Account", DbType.Int64, request.AccountId), ("Identity", DbType.String, target.SourceIdentity),
            ("Schema", DbType.String, target.SourceSchema), ("Key", DbType.String, target.SourceAccountKey),
            ("Exchange", DbType.String, target.ExchangeAccountId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("Number", DbType.String, target.AccountNumber), ("Name", DbType.String, target.AccountName),
            ("Version", DbType.Binary, request.ExpectedRowVersion),
            ("Disable", DbType.Boolean, request.ActivationChoice == RelinkActivationChoice.Disable),
            ("Reason", DbType.String, request.Action.ToString()));
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not byte[] version)
            return new(false, false, "PREVIEW_STALE", request.AccountId, null, null);
        return new(true, false, null, request.AccountId, null, version);
    }
}

internal sealed record AccountRelinkDependency(string Code, bool IsActive);

internal static class AccountRelinkDependencyGuard
{
    /// <summary>
    /// Document choices made against another source need review after the relink; they are active
    /// when the document and its operation are enabled.
    /// </summary>
    internal static async Task<IReadOnlyList<AccountRelinkDependency>> ReadAsync(DbConnection connection, DbTransaction? transaction,
        ISqlCommandDialect dialect, long accountId, ExchangeAccountCandidate target, CancellationToken cancellationToken)
    {
        using var command = TemplateSql.Command(connection, transaction, dialect, """
SELECT CASE WHEN d.IsEnabled = 1 AND s.IsEnabled = 1 THEN 1 ELSE 0 END
FROM dbo.AccountDocumentSetting d
JOIN dbo.AccountOperationSetting s ON s.NotificationAccountId = d.NotificationAccountId
    AND s.OperationCode = d.OperationCode AND s.DeletedUtc IS NULL
JOIN dbo.NotificationAccount a ON a.NotificationAccountId = d.NotificationAccountId
WHERE d.NotificationAccountId = @Account AND ISNULL(a.SourceIdentity, N'') <> @Identity;
""", ("Account", DbType.Int64, accountId), ("Identity", DbType.String, target.SourceIdentity));
        var issues = new List<AccountRelinkDependency>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            issues.Add(new("DOCUMENT_DEPENDENCIES_REQUIRE_REVIEW", Convert.ToBoolean(reader[0])));
        return issues;
    }
}
