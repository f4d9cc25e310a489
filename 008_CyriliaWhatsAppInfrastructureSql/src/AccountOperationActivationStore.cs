/*
 * Takes source-side boundary readings for an account's operations and stores them as activation
 * rows tied to one binding revision. PrepareAsync reads the account and its live operation
 * settings in one query and picks the operations that need an activation, or a single entry for a
 * new operation code. It then asks the source for a boundary for each pick, either against the
 * current binding or against a relink target at the next binding revision. SaveAsync writes those
 * captures on the caller's connection and transaction, calling
 * AccountWorkGuard.RequireCurrentAsync before each write.
 */
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal sealed class AccountOperationActivationStore
{
    private readonly ISqlConnectionFactory factory;
    private readonly ISqlCommandDialect dialect;
    /// <summary>
    /// May be null: unbound accounts are then skipped, and any other selection makes PrepareAsync
    /// throw.
    /// </summary>
    private readonly IAccountOperationActivationSource? source;

    public AccountOperationActivationStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
                                           IAccountOperationActivationSource? source)
    {
        this.factory = factory; this.dialect = dialect; this.source = source;
    }

    /// <summary>
    /// A non-null newOperationCode yields at most one capture, with no operation id and revision 0.
    /// operationId narrows the picks to one setting. relinkTarget takes enabled accounts and
    /// captures against the target's source identity.
    /// </summary>
    internal async Task<IReadOnlyList<AccountOperationActivationCapture>> PrepareAsync(long accountId,
                                                                                      long? operationId = null,
                                                                                      string? newOperationCode = null,
                                                                                      ExchangeAccountCandidate? relinkTarget = null,
                                                                                      CancellationToken cancellationToken = default)
    {
        // Rows are buffered here so the reader and connection are disposed before any source call
        // runs.
        var selected = new List<(AccountBindingStamp Binding, long? OperationId, long Revision, string Code)>();
        // When @NewCode is set, every joined row passes. Otherwise a row needs the given setting,
        // or any enabled setting when @Operation is null. With a relink target the account must be
        // enabled. Without one, the row must need activation: account or setting disabled, a
        // DailyEntry with no start detail, or a bound account with no activation for the current
        // operation and binding revisions.
        await using (var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = TemplateSql.Command(connection, null, dialect,
            "SELECT a.BindingRevision, a.SourceIdentity, a.SourceSchema, a.SourceAccountKey,\r\n" +
            "    s.AccountOperationSettingId, s.OperationRevision, s.OperationCode\r\n" +
            "FROM dbo.NotificationAccount a\r\n" +
            "LEFT JOIN dbo.AccountOperationSetting s ON s.NotificationAccountId = a.NotificationAccountId\r\n" +
            "    AND s.DeletedUtc IS NULL\r\n" +
            "WHERE a.NotificationAccountId = @Account AND a.DeletedUtc IS NULL\r\n" +
            "    AND (@NewCode IS NOT NULL OR\r\n        (@Operation IS NULL AND s.IsEnabled = 1 OR s.AccountOperationSettingId = @Operation)\r\n" +
            "        AND (@Relink = 1 AND a.IsEnabled = 1 OR @Relink = 0 AND\r\n            (a.IsEnabled = 0 OR s.IsEnabled = 0\r\n" +
            "                OR s.OperationCode = N'DailyEntry' AND s.DailyEntryStartDetailId IS NULL\r\n                OR a.BindingRevision > 0 AND NOT EXISTS (\r\n                SELECT 1 FROM dbo.AccountOperationActivation activation\r\n                WHERE activation.OperationId = s.AccountOperationSettingId\r\n                    AND activation.OperationRevision = s.OperationRevision\r\n                    AND activation.BindingRevision = a.BindingRevision))));",
            ("Account", System.Data.DbType.Int64, accountId),
            ("NewCode", System.Data.DbType.String, newOperationCode),
            ("Operation", System.Data.DbType.Int64, operationId),
            ("Relink", System.Data.DbType.Boolean, relinkTarget is not null)))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column ordinals follow the SELECT list: binding columns 0 to 3, setting columns
                // 4 to 6.
                var binding = new AccountBindingStamp(accountId, reader.GetInt64(0), reader.GetString(1),
                                                     reader.GetString(2), reader.GetString(3));
                // An account at binding revision 0 with no source and no relink adds nothing, so
                // it returns an empty list instead of throwing below.
                if (source is null && binding.BindingRevision == 0 && relinkTarget is null)
                    continue;
                if (newOperationCode is not null)
                {
                    // The new code belongs to the account rather than to a joined setting, so one
                    // row is enough. Further rows would only repeat it.
                    selected.Add((binding, null, 0, newOperationCode));
                    break;
                }
                // A null setting id is the LEFT JOIN finding no live setting, so there is nothing
                // to capture.
                if (!reader.IsDBNull(4))
                    selected.Add((binding, reader.GetInt64(4), reader.GetInt64(5), reader.GetString(6)));
            }

        var captures = new List<AccountOperationActivationCapture>();
        foreach (var item in selected)
        {
            // Throws only once something was selected, so a missing source is fine when nothing
            // needs activation.
            if (source is null)
                throw new InvalidOperationException("SOURCE_BOUNDARY_UNAVAILABLE");
            // For a relink, the capture uses the next revision. For example, revision 3 becomes 4
            // with the target's identity, schema and key.
            var binding = relinkTarget is null
                ? item.Binding
                : new AccountBindingStamp(accountId, item.Binding.BindingRevision + 1, relinkTarget.SourceIdentity,
                    relinkTarget.SourceSchema, relinkTarget.SourceAccountKey);
            var boundary = await source.ReadBoundaryAsync(binding, item.Code, cancellationToken).ConfigureAwait(false);
            // A negative number or a blank variant fails the whole prepare, and no partial list is
            // returned.
            if (boundary.Number1 < 0 || boundary.Number2 < 0 || string.IsNullOrWhiteSpace(boundary.SourceVariant))
                throw new InvalidOperationException("SOURCE_BOUNDARY_UNAVAILABLE");
            captures.Add(new AccountOperationActivationCapture(binding, item.OperationId,
                item.Revision, item.Code, boundary));
        }
        return captures;
    }

    /// <summary>
    /// Static, so it needs no store instance and runs inside whatever transaction the caller holds.
    /// createdOperationId supplies the id for captures made from a new operation code.
    /// </summary>
    internal static async Task SaveAsync(DbConnection connection, DbTransaction? transaction,
                                         ISqlCommandDialect dialect,
                                         IReadOnlyList<AccountOperationActivationCapture> captures,
                                         CancellationToken cancellationToken,
                                         long? createdOperationId = null)
    {
        foreach (var capture in captures)
        {
            // A capture without an operation id needs createdOperationId. If both are null, it
            // throws.
            var operationId = capture.OperationId ?? createdOperationId
                ?? throw new InvalidOperationException("ACCOUNT_OPERATION_CHANGED");
            var guard = new AccountWorkStamp(capture.Binding, operationId, capture.OperationRevision);
            await AccountWorkGuard.RequireCurrentAsync(connection, transaction, dialect, guard,
                cancellationToken).ConfigureAwait(false);
            // History is written once per account and binding revision, copied from the account
            // row only if that row carries the same revision. Deleting before inserting means a
            // repeated save for the same operation, revision and binding keeps one activation row.
            // A DailyEntry capture also sets the setting's start detail to Number1.
            await using var command = TemplateSql.Command(connection, transaction, dialect,
                "IF NOT EXISTS (SELECT 1 FROM dbo.AccountBindingHistory WHERE AccountId = @Account AND BindingRevision = @Binding)\r\n" +
                "    INSERT dbo.AccountBindingHistory(AccountId, BindingRevision, SourceIdentity, SourceSchema,\r\n" +
                "        SourceAccountKey, ExchangeAccountId, AccountNumber, AccountName, IsSourceVerified, ChangeReason, OperatorName)\r\n" +
                "    SELECT NotificationAccountId, BindingRevision, SourceIdentity, SourceSchema, SourceAccountKey,\r\n" +
                "        ExchangeAccountId, AccountNumber, AccountName, 1, N'Activation', N'Operator'\r\n" +
                "    FROM dbo.NotificationAccount WHERE NotificationAccountId = @Account AND BindingRevision = @Binding;\r\n" +
                "DELETE dbo.AccountOperationActivation\r\n" +
                "WHERE OperationId = @Operation AND OperationRevision = @Revision AND BindingRevision = @Binding;\r\n" +
                "INSERT dbo.AccountOperationActivation(OperationId, OperationRevision, AccountId, BindingRevision,\r\n" +
                "    SourceVariant, Number1, Number2)\r\n" +
                "VALUES(@Operation, @Revision, @Account, @Binding, @Variant, @Number1, @Number2);\r\n" +
                "IF @Code = N'DailyEntry'\r\n    UPDATE dbo.AccountOperationSetting SET DailyEntryStartDetailId = @Number1,\r\n        DailyEntryActivatedUtc = SYSUTCDATETIME()\r\n    WHERE AccountOperationSettingId = @Operation;",
                ("Account", System.Data.DbType.Int64, capture.Binding.AccountId),
                ("Binding", System.Data.DbType.Int64, capture.Binding.BindingRevision),
                ("Operation", System.Data.DbType.Int64, operationId),
                ("Revision", System.Data.DbType.Int64, capture.OperationRevision),
                ("Variant", System.Data.DbType.String, capture.Boundary.SourceVariant),
                ("Number1", System.Data.DbType.Int64, capture.Boundary.Number1),
                ("Number2", System.Data.DbType.Int64, capture.Boundary.Number2),
                ("Code", System.Data.DbType.String, capture.OperationCode));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Runs after the activation command, once for each DailyEntry capture, and compares
            // the code without regard to case.
            if (string.Equals(capture.OperationCode, "DailyEntry", StringComparison.OrdinalIgnoreCase))
                await DailyEntryCoverageCheckpoint.SaveAsync(connection, transaction, dialect,
                    capture.Binding.AccountId, cancellationToken).ConfigureAwait(false);
        }
    }
}
