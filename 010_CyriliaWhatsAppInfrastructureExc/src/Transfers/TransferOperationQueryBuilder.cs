/*
 * Builds the paged SQL text and its parameter-name order for reading legacy transfer operations.
 * The request's operation and schema flavor pick one of four SELECT builders. Each builder gets
 * its placeholders from Base, which numbers them with one shared ordinal so the marker order
 * matches the returned name list. All four builders return the same thirty column aliases in the
 * same order, casting constants where a source has no such column. TransferReferenceQuery.Apply
 * then refines the built text and parameter order before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

internal static class TransferOperationQueryBuilder
{
    /// <summary>
    /// Entry point. The batch size is checked before any SQL is built, so a size of 0 or 1001
    /// throws ArgumentOutOfRangeException and the builders can insert the batch marker into TOP
    /// unchecked.
    /// </summary>
    public static TransferOperationSql Build(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect)
    {
        Guard.NotNull(dialect);
        if (request.BatchSize is < 1 or > 1_000) throw new ArgumentOutOfRangeException(nameof(request.BatchSize));

        // Only four pairs of operation and flavor have a builder. Any other pair, such as Receipt
        // with InRevision, throws NotSupportedException, and Creation is the only operation with
        // an InRevision query.
        var built = (request.Operation, request.SchemaFlavor) switch
        {
            (TransferSourceOperation.Creation, ExchangeSchemaFlavor.InRevision) => BuildDeliveringCompanies(request, dialect),
            (TransferSourceOperation.Creation, ExchangeSchemaFlavor.ClientExchange) => BuildDeliveringExchange(request, dialect),
            (TransferSourceOperation.Receipt, ExchangeSchemaFlavor.ClientExchange) => BuildIncomingExchange(request, dialect),
            (TransferSourceOperation.Closure, ExchangeSchemaFlavor.ClientExchange) => BuildSettledExchange(request, dialect),
            _ => throw new NotSupportedException($"{request.Operation} is not a legacy source for {request.SchemaFlavor} schema.")
        };
        // This runs after the builder, so the names it works on already start with BatchSize,
        // CursorTransferId and ScanFromBusinessDate, then the account names and any document
        // names.
        var filtered = TransferReferenceQuery.Apply(
            built.CommandText, built.ParameterOrder,
            request.DocumentReference, request.EnabledAccountIds, dialect, request.Manual);
        return new TransferOperationSql(filtered.CommandText, filtered.ParameterOrder);
    }

    /// <summary>
    /// Batch, Cursor and ScanDate hold dialect markers to splice into SQL. AccountMarkers and
    /// DocumentMarkers hold one marker per account or document. ParameterOrder lists the matching
    /// request-side names in marker order.
    /// </summary>
    private sealed record QueryParameters(
        string Batch,
        string Cursor,
        string ScanDate,
        IReadOnlyList<string> AccountMarkers,
        IReadOnlyList<string> DocumentMarkers,
        IReadOnlyList<string> ParameterOrder);

    /// <summary>
    /// Reads creation operations from outgoing transfers joined to their incoming transfer, for the
    /// InRevision flavor. Paging is keyset-based: rows with ID above the cursor, ordered by ID, at
    /// most the batch size. A caller gets the next page by passing the last TransferId back as the
    /// cursor.
    /// </summary>
    private static TransferOperationSql BuildDeliveringCompanies(TransferOperationReadRequest request, ISqlCommandDialect dialect)
    {
        // Creation queries never filter by document type, so no document markers are made.
        var p = Base(request, dialect, false);
        // The currency CASE appears in the balance filter, the CurrencyId column and the currency
        // join, and all three must stay identical. Balance is the rounded sum of debited entry
        // details for this account and currency up to and including this entry. It is NULL when
        // the transfer has no entry and 0 when no rows match. PublicNumber falls back to the
        // converted PublicNumber when ReferenceExpress is null or empty. The destination target is
        // LEFT JOINed, so a transfer with no target row is still returned.
        return new TransferOperationSql($"""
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
            T.TargetID AS TargetId,
            dst.TargetName AS TargetName,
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
        LEFT JOIN dbo.tblTargets dst ON T.TargetID = dst.ID
        WHERE D.ID > {p.Cursor}
          AND D.TheDate >= {p.ScanDate}
          AND D.ExchangeAccountID IN ({string.Join(",", p.AccountMarkers)})
        ORDER BY D.ID ASC;
        """, p.ParameterOrder);
    }

    /// <summary>
    /// Reads creation operations for the ClientExchange flavor from tblTransfers. The outgoing
    /// account, entry and date take the roles that ExchangeAccountID, EntryID and TheDate have in
    /// the InRevision query. Rows need a fixed IncomingPay value plus a non-null outgoing account
    /// and entry.
    /// </summary>
    private static TransferOperationSql BuildDeliveringExchange(TransferOperationReadRequest request, ISqlCommandDialect dialect)
    {
        var p = Base(request, dialect, false);
        // The inner join to tblEntries on OutgoingEntryID drops any transfer whose entry row is
        // missing. Branch columns are returned as constants because this schema supplies none.
        return new TransferOperationSql($"""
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
            D.OutgoingAccountID AS TargetId,
            acc.AccountName AS TargetName,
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
        """, p.ParameterOrder);
    }

    /// <summary>
    /// Reads receipt operations, keyed on the incoming side of tblTransfers. Document markers are
    /// requested only when ScanAllDocuments is false, so the names list never includes document
    /// parameters that the SQL does not use.
    /// </summary>
    private static TransferOperationSql BuildIncomingExchange(TransferOperationReadRequest request, ISqlCommandDialect dialect)
    {
        var p = Base(request, dialect, !request.ScanAllDocuments);
        // A fixed column name, not a parameter, chosen by the flag and spliced into the balance
        // filter, the CurrencyId column and the currency join.
        var currency = request.UseIncomingCurrencyInExchange
            ? "T.IncomingCurrencyID" : "T.TransferCurrencyID";
        // With ScanAllDocuments the fragment is empty and every document type passes. Otherwise it
        // becomes an IN list over E.DocType with one marker per allowed document name.
        var docs = request.ScanAllDocuments ? string.Empty :
            " AND E.DocType IN (" + string.Join(",", p.DocumentMarkers) + ")";
        // The user comes from the entry (E.UserID), not from the transfer. The commission currency
        // is inner joined, so a transfer whose commission currency has no tblCurrencies row is
        // left out.
        return new TransferOperationSql($"""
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
          {docs}
        ORDER BY T.ID ASC;
        """, p.ParameterOrder);
    }

    /// <summary>
    /// Reads closure operations. The query matches the receipt query except that Amount is
    /// IncomingAmount, the target is the outgoing account joined by name, and IncomingPay must
    /// equal a different fixed value.
    /// </summary>
    private static TransferOperationSql BuildSettledExchange(TransferOperationReadRequest request, ISqlCommandDialect dialect)
    {
        var p = Base(request, dialect, !request.ScanAllDocuments);
        var currency = request.UseIncomingCurrencyInExchange
            ? "T.IncomingCurrencyID" : "T.TransferCurrencyID";
        var docs = request.ScanAllDocuments ? string.Empty :
            " AND E.DocType IN (" + string.Join(",", p.DocumentMarkers) + ")";
        // Transfers whose outgoing account is listed in tblNetPointsAccounts are excluded. Because
        // targetAcc is inner joined, rows with no matching outgoing account are dropped too.
        return new TransferOperationSql($"""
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
          {docs}
        ORDER BY T.ID ASC;
        """, p.ParameterOrder);
    }

    /// <summary>
    /// Makes every placeholder from one running ordinal. Batch, cursor and scan date take 0, 1 and
    /// 2, then the accounts, then the documents. With two accounts and three documents, the
    /// ordinals run 0 to 7. The names are BatchSize, CursorTransferId, ScanFromBusinessDate,
    /// AccountId0, AccountId1, DocumentName0, DocumentName1, DocumentName2.
    /// </summary>
    private static QueryParameters Base(
        TransferOperationReadRequest request,
        ISqlCommandDialect dialect, bool needsDocuments)
    {
        var ordinal = 0;
        var batch = dialect.Marker(nameof(request.BatchSize), ordinal++);
        var cursor = dialect.Marker(nameof(request.CursorTransferId), ordinal++);
        var scanDate = dialect.Marker(nameof(request.ScanFromBusinessDate), ordinal++);
        var accountNames = Enumerable.Range(0, request.EnabledAccountIds.Count)
            .Select(i => $"AccountId{i}").ToArray();
        // The lambda increments the captured ordinal, and ToArray runs it at once. That is why the
        // account markers take their numbers before any document marker is made.
        var accounts = accountNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        // When needsDocuments is false, the list is empty, so no document ordinals are used and no
        // document names are added.
        var documentNames = needsDocuments
            ? Enumerable.Range(0, request.AllowedDocumentNames.Count).Select(i => $"DocumentName{i}").ToArray()
            : Array.Empty<string>();
        var documents = documentNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        // The names must be added in the same order the markers were made above. Reordering either
        // side would pair placeholders with the wrong values.
        var names = new List<string> { nameof(request.BatchSize), nameof(request.CursorTransferId), nameof(request.ScanFromBusinessDate) };
        names.AddRange(accountNames);
        names.AddRange(documentNames);
        return new QueryParameters(batch, cursor, scanDate, accounts, documents, names);
    }
}
