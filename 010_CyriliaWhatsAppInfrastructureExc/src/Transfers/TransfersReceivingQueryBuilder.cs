/*
 * Builds a paged SQL Server SELECT over incoming transfers in one of two schema layouts, along
 * with the ordered list of logical parameter names the caller must bind. Build checks the batch
 * size and picks a layout builder by SchemaFlavor. It then passes that builder's text and names
 * through TransferReferenceQuery.Apply, and the pair Apply returns becomes the result. Each
 * builder hands out dialect markers from a running ordinal and appends names in the same order, so
 * marker numbers and list positions match. Both layouts project the same column aliases in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers
{
    internal static class TransfersReceivingQueryBuilder
    {
        /// <summary>
        /// The returned text and names are Apply's Item1 and Item2, not the layout builder's output
        /// directly.
        /// </summary>
        public static TransfersReceivingSql Build(
            TransferReceivingReadRequest request,
            ISqlCommandDialect dialect)
        {
            Guard.NotNull(dialect, nameof(dialect));
            // Accepts 1 to 1000 inclusive, so 0 or 1001 throws before any SQL is built.
            if (request.BatchSize < 1 || request.BatchSize > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(request.BatchSize));
            }
            TransfersReceivingSql sql;
            switch (request.SchemaFlavor)
            {
                case ExchangeSchemaFlavor.Companies:
                    sql = BuildCompanies(request, dialect);
                    break;
                case ExchangeSchemaFlavor.Exchange:
                    sql = BuildExchange(request, dialect);
                    break;
                // Any flavor other than the two handled ones throws instead of returning a query.
                default:
                    throw new ArgumentOutOfRangeException(nameof(request.SchemaFlavor));
            }
            var applied = TransferReferenceQuery.Apply(
                sql.CommandText,
                sql.ParameterOrder,
                request.DocumentReference,
                request.EnabledAccountIds,
                dialect,
                request.Manual);
            return new TransfersReceivingSql(applied.Item1, applied.Item2);
        }

        /// <summary>
        /// Reads dbo.tblIncomingTransfers rows with Depended = 1. Ordinals run BatchSize 0,
        /// CursorTransferId 1, ScanFromBusinessDate 2, then the account markers, then the optional
        /// ceiling. This matches the order in which they appear in the text.
        /// </summary>
        private static TransfersReceivingSql BuildCompanies(
            TransferReceivingReadRequest request,
            ISqlCommandDialect dialect)
        {
            int ordinal = 0;
            // Post-increment gives this marker the current ordinal and advances it. With two
            // accounts, AccountId0 gets 3, AccountId1 gets 4, and ReviewCeiling gets 5.
            string batch = dialect.Marker("BatchSize", ordinal++);
            string cursor = dialect.Marker("CursorTransferId", ordinal++);
            string fromDate = dialect.Marker("ScanFromBusinessDate", ordinal++);

            // Produces one logical name per enabled account id, such as AccountId0 and AccountId1.
            string[] accountNames = LogicalNames("AccountId", request.EnabledAccountIds.Count);
            // ToArray forces the lazy Select to run here. Without it, the ordinal++ inside the
            // lambda would run later, during string.Join, after the ceiling marker had already
            // taken its ordinal, and the numbering would drift from the names list.
            string[] accountMarkers = accountNames
                .Select(n => dialect.Marker(n, ordinal++)).ToArray();

            // The names list must mirror marker allocation exactly: same entries, same order.
            var names = new List<string>
            {
                "BatchSize",
                "CursorTransferId",
                "ScanFromBusinessDate"
            };
            names.AddRange(accountNames);
            string ceilingClause = string.Empty;
            string ceilingName = string.Empty;
            // The ceiling clause and its name are added together or not at all, so the text and
            // the name list stay in step.
            if (request.ReviewCeiling.HasValue)
            {
                ceilingName = "ReviewCeiling";
                ceilingClause = " AND T.ID <= " + dialect.Marker(ceilingName, ordinal++);
                names.Add(ceilingName);
            }

            // Balance sums debited entry detail amounts for this account and currency up to this
            // transfer's entry. It is NULL when EntryID is NULL and 0 when no detail rows match.
            // PublicNumber uses the numeric PublicNumber when the target is a branch target or
            // ReferenceExpress is shorter than 2 characters, and uses ReferenceExpress otherwise.
            // T.ID > cursor combined with ORDER BY T.ID ASC lets a later call resume from the last
            // TransferId returned.
            string commandText = @"SELECT TOP (" + batch + @")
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
    T.SourceID AS SourceId,
    src.TargetName AS SourceName,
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
LEFT JOIN dbo.tblTargets src ON src.ID = T.SourceID
INNER JOIN dbo.tblBranches br ON br.ID = T.BranchID
INNER JOIN dbo.tblUsers us ON us.ID = T.UserID
WHERE T.ID > " + cursor + @"
  AND T.TheDate >= " + fromDate + @"
  AND T.Depended = 1
  AND T.ExchangeAccountID IN (" + string.Join(",", accountMarkers) + ")" +
  ceilingClause + @"
ORDER BY T.ID ASC;";

            return new TransfersReceivingSql(commandText, names);
        }

        /// <summary>
        /// Reads dbo.tblTransfers. Markers are numbered in the order they appear in the text:
        /// BatchSize, then SyncReferenceYear if present (it sits in the join, before WHERE), then
        /// cursor, from date, accounts and ceiling.
        /// </summary>
        private static TransfersReceivingSql BuildExchange(
            TransferReceivingReadRequest request,
            ISqlCommandDialect dialect)
        {
            int ordinal = 0;
            string batch = dialect.Marker("BatchSize", ordinal++);
            var names = new List<string> { "BatchSize" };
            string referenceJoin;
            string publicNumberSql;
            string referenceExpressSql;
            // Joins dbo.tblSyncTransfers rows for the given year. LEFT OUTER keeps transfers with
            // no sync row, while INNER drops them. PublicNumber falls back to T.ID as text when
            // S.PublicNumber is NULL or empty.
            if (request.ReferenceExpressRequired)
            {
                string year = dialect.Marker("SyncReferenceYear", ordinal++);
                names.Add("SyncReferenceYear");
                referenceJoin = (request.AllowMissingSyncReference ? "LEFT OUTER JOIN" : "INNER JOIN")
                    + " dbo.tblSyncTransfers S\r\n"
                    + "    ON S.TransferID = T.ID\r\n"
                    + "   AND YEAR(S.EnterTime) = " + year;
                publicNumberSql = "CASE WHEN S.PublicNumber IS NULL OR S.PublicNumber = N'' THEN CONVERT(nvarchar(100), T.ID) ELSE S.PublicNumber END";
                referenceExpressSql = "ISNULL(S.PublicNumber, N'')";
            }
            else
            {
                // With no sync join, PublicNumber is always T.ID as text and ReferenceExpress
                // comes from T.PublicNumber.
                referenceJoin = string.Empty;
                publicNumberSql = "CONVERT(nvarchar(100), T.ID)";
                referenceExpressSql = "CONVERT(nvarchar(100), ISNULL(T.PublicNumber, N''))";
            }
            // Allocated after the optional year marker so its ordinal follows the join's marker in
            // text order.
            string cursor = dialect.Marker("CursorTransferId", ordinal++);
            string fromDate = dialect.Marker("ScanFromBusinessDate", ordinal++);
            names.Add("CursorTransferId");
            names.Add("ScanFromBusinessDate");
            string[] accountNames = LogicalNames("AccountId", request.EnabledAccountIds.Count);
            string[] accountMarkers = accountNames
                .Select(n => dialect.Marker(n, ordinal++)).ToArray();
            names.AddRange(accountNames);
            string ceilingClause = string.Empty;
            if (request.ReviewCeiling.HasValue)
            {
                ceilingClause = " AND T.ID <= " + dialect.Marker("ReviewCeiling", ordinal++);
                names.Add("ReviewCeiling");
            }
            // One column choice feeds three places: the balance subquery, the CurrencyId output
            // and the currency-name join. This keeps them consistent.
            string incomingCurrency = request.UseIncomingCurrencyInExchange
                ? "T.IncomingCurrencyID"
                : "T.TransferCurrencyID";
            // Columns with no counterpart in this layout (BillNumber, BranchId, BranchName) are
            // typed NULLs or empty strings so both layouts return identical shapes. UserName and
            // DocumentName come from the incoming entry E, which is inner-joined. Only rows whose
            // OutgoingPay equals the fixed literal below are returned.
            string commandText = @"SELECT TOP (" + batch + @")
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
              AND d2.CurrencyID = " + incomingCurrency + @"
              AND d2.ParentID <= T.IncomingEntryID
        ), 0)
    END AS Balance,
    " + incomingCurrency + @" AS CurrencyId,
    cur.CurrencyName AS CurrencyName,
    T.SenderName AS SenderName,
    T.SenderPhone AS SenderPhone,
    T.ReceiverName AS ReceiverName,
    T.ReceiverPhone AS ReceiverPhone,
    T.OutgoingDate AS BusinessDate,
    T.OutgoingNotes AS Notes,
    T.IncomingEntryID AS EntryId,
    T.IncomingAccountID AS SourceId,
    acc.AccountName AS SourceName,
    T.OutgoingAccountID AS TargetId,
    targetAcc.AccountName AS TargetName,
    us.UserName AS UserName,
    " + publicNumberSql + @" AS PublicNumber,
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
    " + referenceExpressSql + @" AS ReferenceExpress,
    T.OutgoingAccountID AS TargetAccountId,
    E.DocType AS DocumentName
FROM dbo.tblTransfers T
INNER JOIN dbo.tblEntries E ON E.ID = T.IncomingEntryID
INNER JOIN dbo.tblAccounts acc ON acc.ID = T.IncomingAccountID
INNER JOIN dbo.tblAccounts targetAcc ON targetAcc.ID = T.OutgoingAccountID
INNER JOIN dbo.tblCurrencies cur ON cur.ID = " + incomingCurrency + @"
INNER JOIN dbo.tblCurrencies comcur ON comcur.ID = T.IncomingCommissionCurrencyID
INNER JOIN dbo.tblUsers us ON us.ID = E.UserID
" + referenceJoin + @"
WHERE T.ID > " + cursor + @"
  AND T.OutgoingDate >= " + fromDate + @"
  AND T.OutgoingPay = N'صادرة'
  AND T.IncomingAccountID IN (" + string.Join(",", accountMarkers) + ")" +
  ceilingClause + @"
ORDER BY T.ID ASC;";

            return new TransfersReceivingSql(commandText, names);
        }

        /// <summary>
        /// Returns prefix plus a zero-based index for each position, so ("AccountId", 3) gives
        /// AccountId0, AccountId1 and AccountId2, and a count of 0 gives an empty array.
        /// </summary>
        private static string[] LogicalNames(string prefix, int count)
        {
            return Enumerable.Range(0, count).Select(i => prefix + i.ToString()).ToArray();
        }
    }
}
