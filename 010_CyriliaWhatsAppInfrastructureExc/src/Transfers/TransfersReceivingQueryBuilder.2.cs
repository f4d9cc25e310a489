/*
 * Builds the parameterized SQL that reads a page of received transfers for a set of enabled
 * accounts, in one of two database layouts. Build checks the batch size, picks the layout's query
 * by schema flavor, then passes its text and parameter-name order through
 * TransferReferenceQuery.Apply before returning them. Each layout builder gets placeholders from
 * dialect.Marker using a running ordinal, and records the matching logical names in a list in that
 * same sequence. Both queries page by transfer ID: only rows above the cursor, in ascending order,
 * capped by TOP. Both return the same column aliases, so their rows have one shape.
 */
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

internal static class TransfersReceivingQueryBuilder
{
    public static TransfersReceivingSql Build(TransferReceivingReadRequest request, ISqlCommandDialect dialect)
    {
        Guard.NotNull(dialect, nameof(dialect));
        // Both bounds are inclusive: 1 and 1000 pass, while 0 or 1001 throw before any SQL is
        // built.
        if (request.BatchSize is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(request.BatchSize));
        }

        var sql = request.SchemaFlavor switch
        {
            ExchangeSchemaFlavor.Companies => BuildCompanies(request, dialect),
            ExchangeSchemaFlavor.Exchange => BuildExchange(request, dialect),
            _ => throw new ArgumentOutOfRangeException(nameof(request.SchemaFlavor))
        };
        // The layout query is not returned as it is. Its text and order go through
        // TransferReferenceQuery.Apply together with the document reference, the account IDs and
        // the manual flag, and the pair that comes back is what callers get.
        var (Text, Order) = TransferReferenceQuery.Apply(
            sql.CommandText,
            sql.ParameterOrder,
            request.DocumentReference,
            request.EnabledAccountIds,
            dialect,
            request.Manual);
        return new TransfersReceivingSql(Text, Order);
    }

    private static TransfersReceivingSql BuildCompanies(TransferReceivingReadRequest request, ISqlCommandDialect dialect)
    {
        // The ordinal counts markers in the order they are created: here BatchSize gets 0,
        // CursorTransferId 1 and ScanFromBusinessDate 2, then one per account starting at 3.
        var ordinal = 0;
        var batch = dialect.Marker("BatchSize", ordinal++);
        var cursor = dialect.Marker("CursorTransferId", ordinal++);
        var scan = dialect.Marker("ScanFromBusinessDate", ordinal++);
        var accounts = LogicalNames("AccountId", request.EnabledAccountIds.Count);
        var markers = accounts.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        // Names are listed in the same sequence as the ordinals above. A new marker needs its name
        // added at the matching position, or every later name shifts by one.
        var order = new List<string>
        {
            "BatchSize",
            "CursorTransferId",
            "ScanFromBusinessDate"
        };
        order.AddRange(accounts);
        // Balance is NULL when the transfer has no entry. Otherwise it sums debited entry-detail
        // amounts for the transfer's account and currency up to its entry ID, and ISNULL turns no
        // matches into 0. PublicNumber uses T.PublicNumber when the target is a branch target or
        // when ReferenceExpress is shorter than two characters; null counts as empty, and "A" also
        // falls back. In every other case it uses ReferenceExpress. Only Depended rows dated from
        // the scan date onward are read.
        return new TransfersReceivingSql(
            $"""
             SELECT TOP ({batch})
                 T.ID AS TransferId,
                 T.ExchangeAccountID AS AccountId,
                 T.Amount AS Amount,
                 CASE
                     WHEN T.EntryID IS NULL THEN CAST(NULL AS numeric(20,2))
                     ELSE ISNULL((
                         SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
                         FROM dbo.tblEntriesDetails d2
                         INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
                         WHERE e2.Debited = 1
                           AND d2.AccountID = T.ExchangeAccountID
                           AND d2.CurrencyID = T.CurrencyID
                           AND d2.ParentID <= T.EntryID
                     ), 0)
                 END AS Balance,
                 T.CurrencyID AS CurrencyId,
                 cur.CurrencyName AS CurrencyName,
                 T.SenderName AS SenderName,
                 T.SenderPhone AS SenderPhone,
                 T.ReceiverName AS ReceiverName,
                 T.ReceiverPhone AS ReceiverPhone,
                 T.TheDate AS BusinessDate,
                 T.Notes AS Notes,
                 T.EntryID AS EntryId,
                 T.TargetID AS TargetId,
                 tr.TargetName AS TargetName,
                 us.UserName AS UserName,
                 CASE
                     WHEN EXISTS (
                         SELECT 1 FROM dbo.tblBranchesTargets bt WHERE bt.TargetID = T.TargetID
                     )
                         THEN CONVERT(nvarchar(100), T.PublicNumber)
                     WHEN LEN(ISNULL(T.ReferenceExpress, N'')) < 2
                         THEN CONVERT(nvarchar(100), T.PublicNumber)
                     ELSE T.ReferenceExpress
                 END AS PublicNumber,
                 (T.BranchCommission + T.CenterCommission) AS Commission,
                 T.CommissionCurrencyID AS CommissionCurrencyId,
                 comcur.CurrencyName AS CommissionCurrencyName,
                 T.BillNumber AS BillNumber,
                 T.TransferNumber AS TransferNumber,
                 ISNULL(T.BillNumber, T.TransferNumber) AS DisplayNumber,
                 T.EnterTime AS EnterTime,
                 T.BranchID AS BranchId,
                 br.BranchName AS BranchName,
                 acc.AccountName AS AccountName,
                 acc.AccountNumber AS AccountNumber,
                 ISNULL(T.ReferenceExpress, N'') AS ReferenceExpress,
                 tr.AccountID AS TargetAccountId,
                 CAST(N'' AS nvarchar(250)) AS DocumentName
             FROM dbo.tblIncomingTransfers T
             INNER JOIN dbo.tblAccounts acc ON acc.ID = T.ExchangeAccountID
             INNER JOIN dbo.tblCurrencies cur ON cur.ID = T.CurrencyID
             INNER JOIN dbo.tblCurrencies comcur ON comcur.ID = T.CommissionCurrencyID
             INNER JOIN dbo.tblTargets tr ON tr.ID = T.TargetID
             INNER JOIN dbo.tblBranches br ON br.ID = T.BranchID
             INNER JOIN dbo.tblUsers us ON us.ID = T.UserID
             WHERE T.ID > {cursor}
               AND T.TheDate >= {scan}
               AND T.Depended = 1
               AND T.ExchangeAccountID IN ({string.Join(",", markers)})
             ORDER BY T.ID ASC;
             """,
            order);
    }

    /// <summary>
    /// Reads tblTransfers instead. Columns this layout lacks (BillNumber, BranchId, BranchName) are
    /// filled with typed NULL or empty values, so the row shape matches the other query.
    /// </summary>
    private static TransfersReceivingSql BuildExchange(TransferReceivingReadRequest request, ISqlCommandDialect dialect)
    {
        var ordinal = 0;
        var batch = dialect.Marker("BatchSize", ordinal++);
        var order = new List<string> { "BatchSize" };
        string? joinYear = null;
        string? yearMarker = null;
        string publicExpression;
        string referenceExpression;
        // When a sync reference is required, SyncReferenceYear takes ordinal 1, between BatchSize
        // and the cursor, and its name goes into the order list at the same spot.
        if (request.ReferenceExpressRequired)
        {
            yearMarker = dialect.Marker("SyncReferenceYear", ordinal++);
            order.Add("SyncReferenceYear");
            // INNER JOIN drops transfers that have no sync row for that year. LEFT OUTER JOIN
            // keeps them with the S columns NULL, and the public-number expression then uses the
            // transfer ID as text.
            var join = request.AllowMissingSyncReference ? "LEFT OUTER JOIN" : "INNER JOIN";
            joinYear =
                $"""
                 {join} dbo.tblSyncTransfers S
                     ON S.TransferID = T.ID
                    AND YEAR(S.EnterTime) = {yearMarker}
                 """;
            publicExpression = "CASE WHEN S.PublicNumber IS NULL OR S.PublicNumber = N'' THEN CONVERT(nvarchar(100), T.ID) ELSE S.PublicNumber END";
            referenceExpression = "ISNULL(S.PublicNumber, N'')";
        }
        else
        {
            // An empty string makes the {joinYear} slot in the query add nothing, and the ordinals
            // go straight from BatchSize to the cursor.
            joinYear = string.Empty;
            publicExpression = "CONVERT(nvarchar(100), T.ID)";
            referenceExpression = "CONVERT(nvarchar(100), ISNULL(T.PublicNumber, N''))";
        }

        var cursor = dialect.Marker("CursorTransferId", ordinal++);
        var scan = dialect.Marker("ScanFromBusinessDate", ordinal++);
        order.Add("CursorTransferId");
        order.Add("ScanFromBusinessDate");
        var accounts = LogicalNames("AccountId", request.EnabledAccountIds.Count);
        var markers = accounts.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        order.AddRange(accounts);
        // The chosen column feeds the balance subquery, the CurrencyId column and the
        // currency-name join, so all three use the same currency.
        var cur = request.UseIncomingCurrencyInExchange ? "T.IncomingCurrencyID" : "T.TransferCurrencyID";
        // Rows must have an incoming entry, because of the inner join to tblEntries; that entry's
        // UserID and DocType supply the user name and the document name. Only rows with the fixed
        // OutgoingPay literal and an enabled incoming account are read.
        return new TransfersReceivingSql(
            $"""
             SELECT TOP ({batch})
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
                           AND d2.CurrencyID = {cur}
                           AND d2.ParentID <= T.IncomingEntryID
                     ), 0)
                 END AS Balance,
                 {cur} AS CurrencyId,
                 cur.CurrencyName AS CurrencyName,
                 T.SenderName AS SenderName,
                 T.SenderPhone AS SenderPhone,
                 T.ReceiverName AS ReceiverName,
                 T.ReceiverPhone AS ReceiverPhone,
                 T.OutgoingDate AS BusinessDate,
                 T.OutgoingNotes AS Notes,
                 T.IncomingEntryID AS EntryId,
                 T.OutgoingAccountID AS TargetId,
                 targetAcc.AccountName AS TargetName,
                 us.UserName AS UserName,
                 {publicExpression} AS PublicNumber,
                 T.IncomingCommission AS Commission,
                 T.IncomingCommissionCurrencyID AS CommissionCurrencyId,
                 comcur.CurrencyName AS CommissionCurrencyName,
                 CAST(NULL AS bigint) AS BillNumber,
                 T.OutgoingNumber AS TransferNumber,
                 T.OutgoingNumber AS DisplayNumber,
                 T.OutgoingTime AS EnterTime,
                 CAST(NULL AS bigint) AS BranchId,
                 CAST(N'' AS nvarchar(250)) AS BranchName,
                 acc.AccountName AS AccountName,
                 acc.AccountNumber AS AccountNumber,
                 {referenceExpression} AS ReferenceExpress,
                 T.OutgoingAccountID AS TargetAccountId,
                 E.DocType AS DocumentName
             FROM dbo.tblTransfers T
             INNER JOIN dbo.tblEntries E ON E.ID = T.IncomingEntryID
             INNER JOIN dbo.tblAccounts acc ON acc.ID = T.IncomingAccountID
             INNER JOIN dbo.tblAccounts targetAcc ON targetAcc.ID = T.OutgoingAccountID
             INNER JOIN dbo.tblCurrencies cur ON cur.ID = {cur}
             INNER JOIN dbo.tblCurrencies comcur ON comcur.ID = T.IncomingCommissionCurrencyID
             INNER JOIN dbo.tblUsers us ON us.ID = E.UserID
             {joinYear}
             WHERE T.ID > {cursor}
               AND T.OutgoingDate >= {scan}
               AND T.OutgoingPay = N'صادرة'
               AND T.IncomingAccountID IN ({string.Join(",", markers)})
             ORDER BY T.ID ASC;
             """,
            order);
    }

    /// <summary>
    /// Returns the prefix plus a zero-based index. For example, ("AccountId", 3) gives AccountId0,
    /// AccountId1 and AccountId2, and a count of 0 gives an empty array.
    /// </summary>
    private static string[] LogicalNames(string prefix, int count) =>
        Enumerable.Range(0, count).Select(i => prefix + i).ToArray();
}
