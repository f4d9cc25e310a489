/*
 * Builds batched, cursor-paged SQL reads of transfer rows for four pairs of source operation and
 * schema flavor, each returning the same set of column aliases. Build picks a per-case builder,
 * and that builder gets its parameter markers and their order from Base. It then interpolates
 * those markers into a raw-string SELECT. The raw text and the parameter order then go through
 * TransferReferenceQuery.Apply, which also gets the document reference, account ids, dialect and
 * the manual flag. Apply's SQL and parameters become the returned TransferOperationSql.
 */
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

/// <summary>
/// Every query pages by ID: it selects rows with ID greater than the cursor, sorted ascending and
/// capped at the batch size. A caller that passes the last TransferId it read as the next cursor
/// therefore moves forward without repeats.
/// </summary>
internal static class TransferOperationQueryBuilder
{
    /// <summary>
    /// Validates the request, builds the case-specific query, then returns the Sql and Parameters
    /// produced by TransferReferenceQuery.Apply rather than the raw builder output.
    /// </summary>
    public static TransferOperationSql Build(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect)
    {
        Guard.NotNull(dialect, nameof(dialect));
        // The batch size feeds TOP through a parameter marker, so it is bounded to 1 through 1000
        // before any SQL text is built; 0 or 1001 throws here.
        if (request.BatchSize is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(request.BatchSize));
        // Only these four combinations have a query. Any other pair, such as TransfersIncoming
        // with the Companies flavor, throws NotSupportedException naming both values.
        var raw = (request.Operation, request.SchemaFlavor) switch
        {
            (TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Companies) => BuildDeliveringCompanies(request, dialect),
            (TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Exchange) => BuildDeliveringExchange(request, dialect),
            (TransferSourceOperation.TransfersIncoming, ExchangeSchemaFlavor.Exchange) => BuildIncomingExchange(request, dialect),
            (TransferSourceOperation.TransfersExchangers, ExchangeSchemaFlavor.Exchange) => BuildSettledExchange(request, dialect),
            _ => throw new NotSupportedException($"{request.Operation} is not a legacy source for {request.SchemaFlavor} schema.")
        };
        // The raw command text is passed on together with its ParameterOrder, so the logical
        // parameter names stay aligned with the markers that Base numbered.
        var rewritten = TransferReferenceQuery.Apply(
            raw.CommandText, raw.ParameterOrder, request.DocumentReference,
            request.EnabledAccountIds, dialect, request.Manual);
        return new TransferOperationSql(rewritten.Sql, rewritten.Parameters);
    }

    /// <summary>
    /// Reads outgoing transfers joined to their incoming transfer. It does not use the document
    /// filter, so Base is asked for no document markers.
    /// </summary>
    private static TransferOperationSql BuildDeliveringCompanies(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect)
    {
        var p = Base(request, dialect, needsDocuments: false);
        // Balance sums entry-detail amounts on debited entries for the account and currency, up to
        // and including this transfer's entry id. The sum is rounded to 4 places and then stored
        // as numeric(20,2). For example, details of 100.5 and -20.25 give 80.25. The balance is 0
        // when no detail rows match and NULL when the transfer has no entry id. PublicNumber uses
        // ReferenceExpress unless it is null or empty, in which case it uses PublicNumber as text.
        // DisplayNumber falls back from BillNumber to TransferNumber. Columns with no source here
        // are cast NULL, empty or 0 so that every builder returns the same shape.
        return new TransferOperationSql(
$"""
SELECT TOP ({p.Batch})
    D.ID AS TransferId,
    D.ExchangeAccountID AS AccountId,
    D.ExchangeAmount AS Amount,
    CASE
        WHEN D.EntryID IS NULL THEN CAST(NULL AS numeric(20,2))
        ELSE ISNULL((
            SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
            FROM dbo.tblEntriesDetails d2
            INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
            WHERE e2.Debited = 1
              AND d2.AccountID = D.ExchangeAccountID
              AND d2.CurrencyID =
                  CASE WHEN T.CurrencyID = D.ExchangeCurrencyID
                       THEN T.CurrencyID ELSE D.ExchangeCurrencyID END
              AND d2.ParentID <= D.EntryID
        ), 0)
    END AS Balance,
    CASE WHEN T.CurrencyID = D.ExchangeCurrencyID THEN T.CurrencyID ELSE D.ExchangeCurrencyID END AS CurrencyId,
    cur.CurrencyName AS CurrencyName,
    D.TheDate AS BusinessDate,
    D.EntryID AS EntryId,
    CAST(N'' AS nvarchar(250)) AS DocumentName,
    D.Notes AS Notes,
    T.SenderName AS SenderName,
    T.SenderPhone AS SenderPhone,
    T.ReceiverName AS ReceiverName,
    T.ReceiverPhone AS ReceiverPhone,
    T.SourceID AS SourceId,
    src.TargetName AS SourceName,
    CAST(NULL AS bigint) AS TargetId,
    CAST(NULL AS nvarchar(250)) AS TargetName,
    CASE WHEN ISNULL(T.ReferenceExpress, N'') = N''
         THEN CONVERT(nvarchar(100), T.PublicNumber)
         ELSE T.ReferenceExpress END AS PublicNumber,
    ISNULL(D.BillNumber, D.TransferNumber) AS DisplayNumber,
    D.EnterTime AS EnterTime,
    D.BranchID AS BranchId,
    br.BranchName AS BranchName,
    acc.AccountName AS AccountName,
    acc.AccountNumber AS AccountNumber,
    us.UserName AS UserName,
    CAST(0 AS decimal(20,4)) AS Commission,
    CAST(NULL AS bigint) AS CommissionCurrencyId,
    CAST(NULL AS nvarchar(250)) AS CommissionCurrencyName,
    ISNULL(T.ReferenceExpress, N'') AS ReferenceExpress
FROM dbo.tblOutgoingTransfers D
INNER JOIN dbo.tblIncomingTransfers T ON D.TransferID = T.ID
INNER JOIN dbo.tblAccounts acc ON D.ExchangeAccountID = acc.ID
INNER JOIN dbo.tblCurrencies cur
    ON cur.ID = CASE WHEN T.CurrencyID = D.ExchangeCurrencyID
                     THEN T.CurrencyID ELSE D.ExchangeCurrencyID END
INNER JOIN dbo.tblBranches br ON D.BranchID = br.ID
INNER JOIN dbo.tblUsers us ON D.UserID = us.ID
INNER JOIN dbo.tblTargets src ON T.SourceID = src.ID
WHERE D.ID > {p.Cursor}
  AND D.TheDate >= {p.ScanDate}
  AND D.ExchangeAccountID IN ({string.Join(",", p.AccountMarkers)})
ORDER BY D.ID ASC;
""",     p.ParameterOrder);
    }

    /// <summary>
    /// Reads tblTransfers rows from the outgoing side for the Exchange schema. Like the Companies
    /// case, it builds no document markers.
    /// </summary>
    private static TransferOperationSql BuildDeliveringExchange(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect)
    {
        var p = Base(request, dialect, needsDocuments: false);
        // Rows without an outgoing account or outgoing entry are excluded in the WHERE clause. The
        // inner join to tblEntries also needs a matching entry, which supplies DocType as
        // DocumentName. IncomingPay must equal a fixed literal. PublicNumber is simply the row ID
        // as text, and branch columns are constant placeholders.
        return new TransferOperationSql(
$"""
SELECT TOP ({p.Batch})
    D.ID AS TransferId,
    D.OutgoingAccountID AS AccountId,
    D.TransferAmount AS Amount,
    CASE
        WHEN D.OutgoingEntryID IS NULL THEN CAST(NULL AS numeric(20,2))
        ELSE ISNULL((
            SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
            FROM dbo.tblEntriesDetails d2
            INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
            WHERE e2.Debited = 1
              AND d2.AccountID = D.OutgoingAccountID
              AND d2.CurrencyID = D.TransferCurrencyID
              AND d2.ParentID <= D.OutgoingEntryID
        ), 0)
    END AS Balance,
    D.TransferCurrencyID AS CurrencyId,
    cur.CurrencyName AS CurrencyName,
    D.OutgoingDate AS BusinessDate,
    D.OutgoingEntryID AS EntryId,
    E.DocType AS DocumentName,
    D.IncomingNotes AS Notes,
    D.SenderName AS SenderName,
    D.SenderPhone AS SenderPhone,
    D.ReceiverName AS ReceiverName,
    D.ReceiverPhone AS ReceiverPhone,
    D.IncomingAccountID AS SourceId,
    src.AccountName AS SourceName,
    CAST(NULL AS bigint) AS TargetId,
    CAST(NULL AS nvarchar(250)) AS TargetName,
    CONVERT(nvarchar(100), D.ID) AS PublicNumber,
    D.IncomingNumber AS DisplayNumber,
    D.IncomingTime AS EnterTime,
    CAST(NULL AS bigint) AS BranchId,
    CAST(N'' AS nvarchar(250)) AS BranchName,
    acc.AccountName AS AccountName,
    acc.AccountNumber AS AccountNumber,
    us.UserName AS UserName,
    CAST(0 AS decimal(20,4)) AS Commission,
    CAST(NULL AS bigint) AS CommissionCurrencyId,
    CAST(NULL AS nvarchar(250)) AS CommissionCurrencyName,
    CAST(N'' AS nvarchar(100)) AS ReferenceExpress
FROM dbo.tblTransfers D
INNER JOIN dbo.tblEntries E ON D.OutgoingEntryID = E.ID
INNER JOIN dbo.tblAccounts acc ON D.OutgoingAccountID = acc.ID
INNER JOIN dbo.tblAccounts src ON D.IncomingAccountID = src.ID
INNER JOIN dbo.tblCurrencies cur ON D.TransferCurrencyID = cur.ID
INNER JOIN dbo.tblUsers us ON D.UserID = us.ID
WHERE D.ID > {p.Cursor}
  AND D.OutgoingDate >= {p.ScanDate}
  AND D.IncomingPay = N'واردة'
  AND D.OutgoingAccountID IS NOT NULL
  AND D.OutgoingEntryID IS NOT NULL
  AND D.OutgoingAccountID IN ({string.Join(",", p.AccountMarkers)})
ORDER BY D.ID ASC;
""",     p.ParameterOrder);
    }

    /// <summary>
    /// Reads incoming-side transfers whose IncomingPay equals the same fixed literal used by the
    /// delivering Exchange query, and reports the incoming account as both AccountId and TargetId.
    /// </summary>
    private static TransferOperationSql BuildIncomingExchange(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect)
    {
        // Document markers are only numbered when a document filter will actually be emitted.
        // Otherwise the ordinals stop after the account markers.
        var p = Base(request, dialect, needsDocuments: !request.ScanAllDocuments);
        // A single column choice drives the balance subquery, the CurrencyId output and the
        // currency-name join together. Because all three use it, they cannot disagree about the
        // currency.
        var currency = request.UseIncomingCurrencyInExchange ? "T.IncomingCurrencyID" : "T.TransferCurrencyID";
        // When all documents are scanned, the filter is an empty string and the interpolated line
        // in the WHERE clause contributes nothing.
        var documents = request.ScanAllDocuments
            ? string.Empty
            : ExchangeCommand.DocumentFilter("E.DocType", p.DocumentMarkers);
        // Commission and its currency come from the incoming columns, and the commission currency
        // name comes from a second join to tblCurrencies. Because every join is INNER, a row
        // missing any joined record, including a commission currency, is left out.
        return new TransferOperationSql(
$"""
SELECT TOP ({p.Batch})
    T.ID AS TransferId,
    T.IncomingAccountID AS AccountId,
    T.TransferAmount AS Amount,
    CASE
        WHEN T.IncomingEntryID IS NULL THEN CAST(NULL AS numeric(20,2))
        ELSE ISNULL((
            SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
            FROM dbo.tblEntriesDetails d2
            INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
            WHERE e2.Debited = 1
              AND d2.AccountID = T.IncomingAccountID
              AND d2.CurrencyID = {currency}
              AND d2.ParentID <= T.IncomingEntryID
        ), 0)
    END AS Balance,
    {currency} AS CurrencyId,
    cur.CurrencyName AS CurrencyName,
    T.IncomingDate AS BusinessDate,
    T.IncomingEntryID AS EntryId,
    E.DocType AS DocumentName,
    T.IncomingNotes AS Notes,
    T.SenderName AS SenderName,
    T.SenderPhone AS SenderPhone,
    T.ReceiverName AS ReceiverName,
    T.ReceiverPhone AS ReceiverPhone,
    CAST(NULL AS bigint) AS SourceId,
    CAST(NULL AS nvarchar(250)) AS SourceName,
    T.IncomingAccountID AS TargetId,
    T.Target AS TargetName,
    CONVERT(nvarchar(100), T.ID) AS PublicNumber,
    T.IncomingNumber AS DisplayNumber,
    T.IncomingTime AS EnterTime,
    CAST(NULL AS bigint) AS BranchId,
    CAST(N'' AS nvarchar(250)) AS BranchName,
    acc.AccountName AS AccountName,
    acc.AccountNumber AS AccountNumber,
    us.UserName AS UserName,
    T.IncomingCommission AS Commission,
    T.IncomingCommissionCurrencyID AS CommissionCurrencyId,
    comcur.CurrencyName AS CommissionCurrencyName,
    CAST(N'' AS nvarchar(100)) AS ReferenceExpress
FROM dbo.tblTransfers T
INNER JOIN dbo.tblEntries E ON T.IncomingEntryID = E.ID
INNER JOIN dbo.tblAccounts acc ON T.IncomingAccountID = acc.ID
INNER JOIN dbo.tblCurrencies cur ON {currency} = cur.ID
INNER JOIN dbo.tblCurrencies comcur ON T.IncomingCommissionCurrencyID = comcur.ID
INNER JOIN dbo.tblUsers us ON E.UserID = us.ID
WHERE T.ID > {p.Cursor}
  AND T.IncomingDate >= {p.ScanDate}
  AND T.IncomingPay = N'واردة'
  AND T.IncomingAccountID IN ({string.Join(",", p.AccountMarkers)})
  {documents}
ORDER BY T.ID ASC;
""",     p.ParameterOrder);
    }

    /// <summary>
    /// Like the incoming query, but it matches a different fixed IncomingPay literal. It takes
    /// IncomingAmount instead of TransferAmount, and the target is the outgoing account.
    /// </summary>
    private static TransferOperationSql BuildSettledExchange(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect)
    {
        // Uses the same document-marker rule as the incoming builder, so ordinals and
        // ParameterOrder match whether or not the filter is emitted.
        var p = Base(request, dialect, needsDocuments: !request.ScanAllDocuments);
        var currency = request.UseIncomingCurrencyInExchange ? "T.IncomingCurrencyID" : "T.TransferCurrencyID";
        var documents = request.ScanAllDocuments
            ? string.Empty
            : ExchangeCommand.DocumentFilter("E.DocType", p.DocumentMarkers);
        // TargetName comes from joining the outgoing account. Transfers whose outgoing account is
        // listed in tblNetPointsAccounts are excluded by the NOT IN subquery. The balance and
        // currency logic is the same as in the incoming query.
        return new TransferOperationSql(
$"""
SELECT TOP ({p.Batch})
    T.ID AS TransferId,
    T.IncomingAccountID AS AccountId,
    T.IncomingAmount AS Amount,
    CASE
        WHEN T.IncomingEntryID IS NULL THEN CAST(NULL AS numeric(20,2))
        ELSE ISNULL((
            SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
            FROM dbo.tblEntriesDetails d2
            INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
            WHERE e2.Debited = 1
              AND d2.AccountID = T.IncomingAccountID
              AND d2.CurrencyID = {currency}
              AND d2.ParentID <= T.IncomingEntryID
        ), 0)
    END AS Balance,
    {currency} AS CurrencyId,
    cur.CurrencyName AS CurrencyName,
    T.IncomingDate AS BusinessDate,
    T.IncomingEntryID AS EntryId,
    E.DocType AS DocumentName,
    T.IncomingNotes AS Notes,
    T.SenderName AS SenderName,
    T.SenderPhone AS SenderPhone,
    T.ReceiverName AS ReceiverName,
    T.ReceiverPhone AS ReceiverPhone,
    CAST(NULL AS bigint) AS SourceId,
    CAST(NULL AS nvarchar(250)) AS SourceName,
    T.OutgoingAccountID AS TargetId,
    targetAcc.AccountName AS TargetName,
    CONVERT(nvarchar(100), T.ID) AS PublicNumber,
    T.IncomingNumber AS DisplayNumber,
    T.IncomingTime AS EnterTime,
    CAST(NULL AS bigint) AS BranchId,
    CAST(N'' AS nvarchar(250)) AS BranchName,
    acc.AccountName AS AccountName,
    acc.AccountNumber AS AccountNumber,
    us.UserName AS UserName,
    T.IncomingCommission AS Commission,
    T.IncomingCommissionCurrencyID AS CommissionCurrencyId,
    comcur.CurrencyName AS CommissionCurrencyName,
    CAST(N'' AS nvarchar(100)) AS ReferenceExpress
FROM dbo.tblTransfers T
INNER JOIN dbo.tblEntries E ON T.IncomingEntryID = E.ID
INNER JOIN dbo.tblAccounts acc ON T.IncomingAccountID = acc.ID
INNER JOIN dbo.tblAccounts targetAcc ON T.OutgoingAccountID = targetAcc.ID
INNER JOIN dbo.tblCurrencies cur ON {currency} = cur.ID
INNER JOIN dbo.tblCurrencies comcur ON T.IncomingCommissionCurrencyID = comcur.ID
INNER JOIN dbo.tblUsers us ON E.UserID = us.ID
WHERE T.ID > {p.Cursor}
  AND T.IncomingDate >= {p.ScanDate}
  AND T.IncomingPay = N'حساب'
  AND T.IncomingAccountID IN ({string.Join(",", p.AccountMarkers)})
  AND T.OutgoingAccountID NOT IN (
        SELECT np.AccountID FROM dbo.tblNetPointsAccounts np
  )
  {documents}
ORDER BY T.ID ASC;
""",     p.ParameterOrder);
    }

    /// <summary>
    /// Holds the dialect-specific marker strings used in the SQL text. It also holds
    /// ParameterOrder, the logical names in the same sequence the markers were numbered.
    /// </summary>
    private sealed record QueryParameters(
        string Batch,
        string Cursor,
        string ScanDate,
        IReadOnlyList<string> AccountMarkers,
        IReadOnlyList<string> DocumentMarkers,
        IReadOnlyList<string> ParameterOrder);

    /// <summary>
    /// Assigns one running ordinal to each marker in a fixed sequence: batch, cursor, scan date,
    /// one per enabled account, then one per allowed document name when needed. For example, with
    /// two accounts and one document the ordinals are 0 to 5. The order list is then BatchSize,
    /// CursorTransferId, ScanFromBusinessDate, AccountId0, AccountId1, DocumentName0.
    /// </summary>
    private static QueryParameters Base(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect,
        bool needsDocuments)
    {
        var ordinal = 0;
        var batch = dialect.Marker("BatchSize", ordinal++);
        var cursor = dialect.Marker("CursorTransferId", ordinal++);
        var scanDate = dialect.Marker("ScanFromBusinessDate", ordinal++);
        // Account names are generated by position (AccountId0, AccountId1, and so on), so their
        // order follows EnabledAccountIds.
        var accountNames = Enumerable.Range(0, request.EnabledAccountIds.Count).Select(i => "AccountId" + i).ToArray();
        // ToArray forces the ordinal++ side effects to run now, in list order. Documents are
        // numbered after accounts only because this line is evaluated first.
        var accounts = accountNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        var docNames = needsDocuments
            ? Enumerable.Range(0, request.AllowedDocumentNames.Count).Select(i => "DocumentName" + i).ToArray()
            : Array.Empty<string>();
        // This is evaluated after the account markers, so document ordinals continue from the last
        // account ordinal. An empty docNames leaves the ordinal untouched.
        var documents = docNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        // These three names must stay in the same order as the first three Marker calls above,
        // because ParameterOrder is matched against the ordinals.
        var order = new List<string> { "BatchSize", "CursorTransferId", "ScanFromBusinessDate" };
        order.AddRange(accountNames);
        order.AddRange(docNames);
        return new QueryParameters(batch, cursor, scanDate, accounts, documents, order);
    }
}
