/*
 * Loads what a source scan needs before it starts: the stored cursor, the Exchange account ids
 * with an enabled setting for an operation, whether any of them takes every document, and the
 * allowed documents. SourceRuntimeSql holds the shared queries and the cursor read.
 * DailyEntriesRuntimeStore and TransferRuntimeStore each open one connection and run their reads
 * on it in turn. The daily-entry store always uses the DailyEntry operation and returns both
 * cursor numbers and the document ids. The transfer store takes its operation from the caller,
 * keeps only the first cursor number, loads names on request and adds three product switches.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Scan state of one source: its stored cursor and the Exchange ids of the live, enabled accounts
/// whose operation is enabled, with their allowed documents. Any such account with all documents
/// enabled makes the scan take every document.
/// </summary>
internal static class SourceRuntimeSql
{
    /// <summary>
    /// Rows whose ExchangeAccountId does not convert to bigint are filtered out, so the C# side can
    /// read the id with .Value. DISTINCT covers the id and the flag together, so an id with two
    /// settings that differ in AllDocumentsEnabled appears twice. That is why callers dedupe the
    /// ids again.
    /// </summary>
    internal const string Accounts = """
SELECT DISTINCT TRY_CONVERT(bigint, a.ExchangeAccountId) ExchangeAccountId, o.AllDocumentsEnabled
FROM dbo.NotificationAccount a JOIN dbo.AccountOperationSetting o ON o.NotificationAccountId = a.NotificationAccountId
WHERE a.IsEnabled = 1 AND a.DeletedUtc IS NULL AND o.IsEnabled = 1 AND o.DeletedUtc IS NULL AND o.OperationCode = @Operation
    AND TRY_CONVERT(bigint, a.ExchangeAccountId) IS NOT NULL;
""";

    /// <summary>
    /// A document counts only while its account, and that account's setting for the same operation,
    /// are both live and enabled. The same id and name coming from several accounts collapse to one
    /// row.
    /// </summary>
    internal const string Documents = """
SELECT DISTINCT d.SourceDocumentId, d.SourceDocumentName
FROM dbo.AccountDocumentSetting d
JOIN dbo.NotificationAccount a ON a.NotificationAccountId = d.NotificationAccountId AND a.IsEnabled = 1 AND a.DeletedUtc IS NULL
JOIN dbo.AccountOperationSetting o ON o.NotificationAccountId = a.NotificationAccountId AND o.OperationCode = d.OperationCode
    AND o.IsEnabled = 1 AND o.DeletedUtc IS NULL
WHERE d.OperationCode = @Operation AND d.IsEnabled = 1;
""";

    /// <summary>
    /// A source with no cursor row starts from (0, 0) through DefaultIfEmpty. A row with a NULL
    /// cursor column makes .Value throw.
    /// </summary>
    internal static async Task<(long Number1, long Number2)> CursorAsync(DbConnection connection, ISqlCommandDialect dialect, string sourceCode,
        CancellationToken ct) =>
        (await StoreSql.ListAsync(connection, null, dialect, "SELECT CursorNumber1, CursorNumber2 FROM dbo.SourceCursor WHERE SourceCode = @Source;",
            r => (r.Long("CursorNumber1")!.Value, r.Long("CursorNumber2")!.Value), ct, ("Source", DbType.String, sourceCode)).ConfigureAwait(false))
        .DefaultIfEmpty((0, 0)).First();
}

public sealed class DailyEntriesRuntimeStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IDailyEntriesRuntimeStore
{
    public async Task<DailyEntriesSourceState> LoadSourceStateAsync(ExchangeSchemaFlavor schemaFlavor, DailyEntrySourceVariant sourceVariant,
        CancellationToken cancellationToken)
    {
        // One connection serves the cursor, account and document reads, and it is disposed when
        // the method returns.
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var cursor = await SourceRuntimeSql.CursorAsync(connection, dialect, sourceVariant.SourceCode(), cancellationToken).ConfigureAwait(false);
        var accounts = await StoreSql.ListAsync(connection, null, dialect, SourceRuntimeSql.Accounts, r => (Id: r.Long("ExchangeAccountId")!.Value,
            All: r.Bool("AllDocumentsEnabled")), cancellationToken, ("Operation", DbType.String, "DailyEntry")).ConfigureAwait(false);
        var documents = await StoreSql.ListAsync(connection, null, dialect, SourceRuntimeSql.Documents, r => (Id: r.Long("SourceDocumentId"),
            Name: r.Str("SourceDocumentName")), cancellationToken, ("Operation", DbType.String, "DailyEntry")).ConfigureAwait(false);
        // The all-documents flag is true when any account row allows it. Ids that are NULL and
        // names that are blank are dropped separately, so the id and name arrays need not line up
        // or have the same length.
        return new(new DailyEntryCursor(cursor.Number1, cursor.Number2), accounts.Select(x => x.Id).Distinct().ToArray(), accounts.Any(x => x.All),
            documents.Where(x => x.Id is not null).Select(x => x.Id!.Value).Distinct().ToArray(),
            documents.Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(x => x.Name!).Distinct().ToArray());
    }
}

/// <summary>
/// The three transfer query switches are product settings (default off).
/// </summary>
public sealed class TransferRuntimeStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : ITransferRuntimeStore
{
    public async Task<TransferSourceState> LoadAsync(string sourceCode, string operationCode, bool loadDocumentNames, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var cursor = await SourceRuntimeSql.CursorAsync(connection, dialect, sourceCode, cancellationToken).ConfigureAwait(false);
        var accounts = await StoreSql.ListAsync(connection, null, dialect, SourceRuntimeSql.Accounts, r => (Id: r.Long("ExchangeAccountId")!.Value,
            All: r.Bool("AllDocumentsEnabled")), cancellationToken, ("Operation", DbType.String, operationCode)).ConfigureAwait(false);
        // When names are not wanted, the documents query is not run at all and an empty array is
        // passed on.
        var names = loadDocumentNames
            ? (await StoreSql.ListAsync(connection, null, dialect, SourceRuntimeSql.Documents, r => r.Str("SourceDocumentName"), cancellationToken,
                ("Operation", DbType.String, operationCode)).ConfigureAwait(false)).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).Distinct().ToArray()
            : [];
        // Only the three switch keys are read. A value for which ParseBoolean gives no boolean
        // falls back to false.
        var settings = await StoreSql.ListAsync(connection, null, dialect, """
SELECT SettingKey, SettingValue FROM dbo.ProductSetting
WHERE SettingKey IN (N'Transfers.UseIncomingCurrencyInExchange', N'Transfers.ReferenceExpressRequired', N'Transfers.AllowMissingSyncReference');
""", r => (Key: r.Str("SettingKey")!, Value: ProductSettingReader.ParseBoolean(r.Str("SettingValue")) ?? false), cancellationToken).ConfigureAwait(false);
        // A key with no row, or with only false rows, reads as off, so each switch defaults to
        // off.
        bool Setting(string key) => settings.Any(x => x.Key == key && x.Value);
        // Only CursorNumber1 of the stored cursor goes into the transfer state.
        return new(cursor.Number1, accounts.Select(x => x.Id).Distinct().ToArray(), accounts.Any(x => x.All), names,
            Setting("Transfers.UseIncomingCurrencyInExchange"), Setting("Transfers.ReferenceExpressRequired"), Setting("Transfers.AllowMissingSyncReference"));
    }
}
