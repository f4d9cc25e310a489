/*
 * Previews and performs the import of Exchange accounts into dbo.NotificationAccount. Both paths
 * look up existing rows with MatchSql and judge them with Classify. Preview does this per
 * candidate with no transaction. ImportAsync repeats the lookup in a serializable transaction and
 * inserts only when the result is New. The insert writes the account, its first binding-history
 * row and an audit event in one batch.
 */
using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Imports Exchange accounts as notification accounts, matched by source identity, schema and key.
/// A legacy (unscoped) account with the same Exchange id needs a review (relink) instead of an import.
/// </summary>
public sealed class AccountImportStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IAccountImportStore
{
    /// <summary>
    /// The first query finds a scoped match (IsLegacy 0); the second finds a live legacy row with
    /// the same Exchange id (IsLegacy 1). ORDER BY IsLegacy puts the scoped match first, and
    /// MatchAsync keeps only the first row, so a scoped match wins. UPDLOCK with HOLDLOCK locks the
    /// matched rows, or the empty key range, until the transaction ends, so two concurrent imports
    /// of one key cannot both see New.
    /// </summary>
    private const string MatchSql = """
SELECT TOP (1) NotificationAccountId, AccountNumber, AccountName, DeletedUtc, RowVer, CAST(0 AS bit) IsLegacy
FROM dbo.NotificationAccount WITH (UPDLOCK, HOLDLOCK)
WHERE SourceIdentity = @Identity AND SourceSchema = @Schema AND SourceAccountKey = @Key
UNION ALL
SELECT TOP (1) NotificationAccountId, AccountNumber, AccountName, DeletedUtc, RowVer, CAST(1 AS bit)
FROM dbo.NotificationAccount WITH (UPDLOCK, HOLDLOCK)
WHERE SourceIdentity = N'LEGACY-UNSCOPED' AND ExchangeAccountId = @Exchange AND DeletedUtc IS NULL
ORDER BY IsLegacy;
""";

    public async Task<IReadOnlyList<AccountImportPreviewItem>> PreviewAsync(IReadOnlyList<ExchangeAccountCandidate> candidates, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<AccountImportPreviewItem>();
        foreach (var candidate in candidates)
        {
            // An invalid candidate is reported as Conflict with its validation reason and is never
            // queried.
            if (AccountSourceIdentity.ValidateCandidate(candidate) is { } error)
            {
                items.Add(new(candidate, AccountImportStatus.Conflict, error, null, null));
                continue;
            }
            // No transaction is passed, so the lookup's locks last only for the statement.
            var match = await MatchAsync(connection, null, candidate.SourceIdentity, candidate.SourceSchema, candidate.SourceAccountKey,
                candidate.ExchangeAccountId, cancellationToken).ConfigureAwait(false);
            var (status, reason) = Classify(match, candidate.AccountNumber, candidate.AccountName);
            // Id and row version are null when Classify found no match.
            items.Add(new(candidate, status, reason, match?.Id, match?.RowVersion));
        }
        return items;
    }

    public async Task<AccountMutationResult> ImportAsync(ImportNotificationAccountCommand command, CancellationToken cancellationToken)
    {
        // The candidate is rebuilt from the command so that validation and SnapshotFingerprint are
        // computed the same way as during preview.
        var candidate = new ExchangeAccountCandidate(command.SourceIdentity, command.SourceSchema, command.SourceAccountKey, "",
            command.ExchangeAccountId, command.AccountNumber, command.AccountName);
        if (AccountSourceIdentity.ValidateCandidate(candidate) is { } error) return AccountMutationResult.Reject(error);
        // A fingerprint that differs from the one the preview carried means the source changed
        // after preview; case is ignored when comparing.
        if (!string.Equals(candidate.SnapshotFingerprint, command.SourceSnapshotFingerprint, StringComparison.OrdinalIgnoreCase))
            return AccountMutationResult.Reject(AccountImportReasonCodes.SourceChangedSincePreview);
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation, together with MatchSql's range locks, keeps another import from
        // inserting the same source key between the match and the insert.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        var match = await MatchAsync(connection, transaction, command.SourceIdentity.Trim(), command.SourceSchema.Trim(),
            command.SourceAccountKey.Trim(), command.ExchangeAccountId, cancellationToken).ConfigureAwait(false);
        var (status, reason) = Classify(match, command.AccountNumber, command.AccountName);
        // Existing, Restorable and Conflict are rejected with their reason code, and the
        // transaction is disposed without commit.
        if (status != AccountImportStatus.New) return AccountMutationResult.Reject(reason);
        // SCOPE_IDENTITY yields the id inserted by this batch. BindingRevision starts at 1 on both
        // the account and its history row. Number and name are stored through NormalizeNullable,
        // the same normalization Classify compares against. The final SELECT returns the new id
        // and RowVer.
        var created = await StoreSql.ListAsync(connection, transaction, dialect, """
INSERT dbo.NotificationAccount(SourceIdentity, SourceSchema, SourceAccountKey, ExchangeAccountId, AccountNumber, AccountName,
    IsEnabled, BindingRevision, CreatedUtc, UpdatedUtc)
VALUES(@Identity, @Schema, @Key, @Exchange, @Number, @Name, @Enabled, 1, SYSUTCDATETIME(), SYSUTCDATETIME());
DECLARE @Id bigint = SCOPE_IDENTITY();
INSERT dbo.AccountBindingHistory(AccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey, ExchangeAccountId,
    AccountNumber, AccountName, IsSourceVerified, ChangeReason, OperatorName)
VALUES(@Id, 1, @Identity, @Schema, @Key, @Exchange, @Number, @Name, 1, N'Import', @Operator);
INSERT dbo.OperatorAuditEvent(EventType, EntityType, EntityId, OperatorName, SafeMetadata)
VALUES(N'AccountImported', N'NotificationAccount', CONVERT(nvarchar(100), @Id), @Operator, N'ExchangeAccountId=' + @Exchange);
SELECT NotificationAccountId, RowVer FROM dbo.NotificationAccount WHERE NotificationAccountId = @Id;
""", r => (Id: r.Long("NotificationAccountId")!.Value, RowVersion: r.Bytes("RowVer")!), cancellationToken,
            ("Identity", DbType.String, command.SourceIdentity.Trim()),
            ("Schema", DbType.String, command.SourceSchema.Trim()),
            ("Key", DbType.String, command.SourceAccountKey.Trim()),
            ("Exchange", DbType.String, command.ExchangeAccountId.ToString(CultureInfo.InvariantCulture)),
            ("Number", DbType.String, AccountSourceIdentity.NormalizeNullable(command.AccountNumber)),
            ("Name", DbType.String, AccountSourceIdentity.NormalizeNullable(command.AccountName)),
            ("Enabled", DbType.Boolean, command.IsEnabled),
            ("Operator", DbType.String, command.OperatorName)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // created holds the single row returned by the batch's final SELECT.
        return AccountMutationResult.Created(created[0].Id, created[0].RowVersion);
    }

    /// <summary>No match is new; a legacy match needs review; a deleted match can be restored; a live
    /// match is existing, flagged when its number or name differs from the source.</summary>
    internal static (AccountImportStatus Status, string Reason) Classify(AccountMatch? match, string? number, string? name) => match switch
    {
        null => (AccountImportStatus.New, AccountImportReasonCodes.NewAccount),
        { IsLegacy: true } => (AccountImportStatus.Conflict, AccountImportReasonCodes.LegacySourceRequiresReview),
        { IsDeleted: true } => (AccountImportStatus.Restorable, AccountImportReasonCodes.AccountDeleted),
        _ when match.AccountNumber != AccountSourceIdentity.NormalizeNullable(number) || match.AccountName != AccountSourceIdentity.NormalizeNullable(name)
            => (AccountImportStatus.Existing, AccountImportReasonCodes.SourceDataChanged),
        _ => (AccountImportStatus.Existing, AccountImportReasonCodes.ExistingMatch)
    };

    /// <summary>
    /// Returns the first row as an AccountMatch, or null when neither query returned a row. A
    /// non-NULL DeletedUtc sets IsDeleted, and the Exchange id is sent as invariant text, so
    /// 1234567 becomes "1234567".
    /// </summary>
    private async Task<AccountMatch?> MatchAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction,
        string identity, string schema, string key, long exchangeAccountId, CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connection, transaction, dialect, MatchSql, r => new AccountMatch(r.Long("NotificationAccountId")!.Value,
            r.Str("AccountNumber"), r.Str("AccountName"), r["DeletedUtc"] is not DBNull, r.Bool("IsLegacy"), r.Bytes("RowVer")!), cancellationToken,
            ("Identity", DbType.String, identity), ("Schema", DbType.String, schema), ("Key", DbType.String, key),
            ("Exchange", DbType.String, exchangeAccountId.ToString(CultureInfo.InvariantCulture))).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// RowVersion is the row's RowVer, returned to preview callers in the preview item.
    /// </summary>
    internal sealed record AccountMatch(long Id, string? AccountNumber, string? AccountName, bool IsDeleted, bool IsLegacy, byte[] RowVersion);
}
