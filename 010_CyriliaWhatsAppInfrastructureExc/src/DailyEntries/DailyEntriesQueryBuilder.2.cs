/*
 * Builds the SQL text that reads ledger detail rows in batches, in one of three layouts chosen by
 * schema flavor and source variant. Each layout builder gets its markers from CreateParameters,
 * which asks the dialect for one marker per value with sequential ordinals. It then embeds them in
 * a query that pages on the (entry ID, detail ID) pair and computes a running Balance per account
 * and currency. In observation mode, Build then rewrites the finished text by exact substring
 * replacement, so the rewrite depends on the wording the builders emit. The returned
 * DailyEntriesSql carries the command text together with the logical names of the account and
 * document markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;

internal static class DailyEntriesQueryBuilder
{
    /// <summary>
    /// Validates, dispatches to a layout builder and optionally rewrites the result. It rejects a
    /// null dialect, a BatchSize outside 1..1000 (0 and 1001 both throw), and the DetailedAccount
    /// variant on any schema other than Companies.
    /// </summary>
    public static DailyEntriesSql Build(DailyEntryReadRequest request, ISqlCommandDialect dialect)
    {
        Cyrilia.WhatsApp.Compatibility.Guard.NotNull(dialect, nameof(dialect));
        if (request.BatchSize is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(request.BatchSize));

        if (request.SourceVariant == DailyEntrySourceVariant.DetailedAccount && request.SchemaFlavor != ExchangeSchemaFlavor.Companies)
        {
            throw new NotSupportedException("Legacy detailed-account DailyEntries source exists only for Companies schema.");
        }

        // The Exchange arm matches any variant, but DetailedAccount never reaches it because of
        // the check above. Unknown flavors throw.
        var sql = (request.SchemaFlavor, request.SourceVariant) switch
        {
            (ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.StandardAccount) => BuildCompaniesStandard(request, dialect),
            (ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.DetailedAccount) => BuildCompaniesDetailed(request, dialect),
            (ExchangeSchemaFlavor.Exchange, _) => BuildExchange(request, dialect),
            _ => throw new ArgumentOutOfRangeException(nameof(request.SchemaFlavor))
        };

        // The rewrites below use ordinal, case-sensitive Replace on literal builder text. The
        // subquery's "WHERE e2.Debited = 1" does not match, so the outer rows then include
        // unposted and zero-amount lines while Balance still sums posted lines only.
        if (!request.ObservationMode)
        {
            return sql;
        }

        // Observation mode orders by DetailId (entD.ID) only.
        var text = sql.CommandText
            .Replace("WHERE E.Debited = 1", "WHERE 1=1")
            .Replace("AND entD.Amount <> 0", "")
            .Replace("ORDER BY E.ID ASC, entD.ID ASC", "ORDER BY entD.ID ASC");

        // Locates the keyset condition and takes its full line, up to the next newline, as the
        // text to rewrite.
        var cursorIndex = text.IndexOf("AND (E.ID >", StringComparison.Ordinal);
        var nextLineIndex = text.IndexOf("\n", cursorIndex, StringComparison.Ordinal);
        var cursorLine = text.Substring(cursorIndex, nextLineIndex - cursorIndex);

        // With cursor markers g, e and d, "AND (E.ID > g OR (E.ID = e AND entD.ID > d))" becomes
        // "AND (0 <= g AND (0 <= e AND entD.ID > d))". Paging then rests on the detail ID alone,
        // and the entry markers stay in the text.
        text = text.Replace(cursorLine, cursorLine.Replace("E.ID >", "0 <=").Replace("E.ID =", "0 <=").Replace(" OR ", " AND "));

        if (request.ExactDetailLookup)
        {
            // The detailed layout filters accounts on DetailedAccountID, so the line to neutralise
            // differs by variant.
            var idRef = request.SourceVariant == DailyEntrySourceVariant.DetailedAccount ? "entD.DetailedAccountID" : "entD.AccountID";
            var accountIndex = text.IndexOf("AND " + idRef + " IN", StringComparison.Ordinal);
            var accountEnd = text.IndexOf("\n", accountIndex, StringComparison.Ordinal);
            var accountLine = text.Substring(accountIndex, accountEnd - accountIndex);
            // Substring(4) drops the leading "AND ", turning the line into "AND (entD.AccountID IN
            // (...) OR 1=1)". The condition always passes, yet every account marker still appears
            // in the command.
            text = text.Replace(accountLine, "AND (" + accountLine.Substring(4) + " OR 1=1)");

            // The same wrapping disables the business-date lower bound while keeping its marker.
            accountIndex = text.IndexOf("AND E.TheDate >=", StringComparison.Ordinal);
            accountEnd = text.IndexOf("\n", accountIndex, StringComparison.Ordinal);
            accountLine = text.Substring(accountIndex, accountEnd - accountIndex);
            text = text.Replace(accountLine, "AND (" + accountLine.Substring(4) + " OR 1=1)");
        }

        // Takes the next free ordinal after those CreateParameters used: 5 fixed markers, one per
        // account, one per document and, with cutoffs, two per account. For example, 3 accounts
        // and 2 documents give 10, or 16 when cutoffs are present.
        var maxObsMarker = dialect.Marker("ObservationCeiling", 5 + sql.AccountLogicalNames.Count + sql.DocumentLogicalNames.Count + 
            (request.ActivationDetailCutoffs == null ? 0 : request.EnabledAccountIds.Count*2));
        // Appends the ceiling just before ORDER BY, so observation rows fall between the detail
        // cursor (exclusive) and the ceiling (inclusive).
        text = text.Replace("ORDER BY entD.ID ASC", $"AND entD.ID <= {maxObsMarker} ORDER BY entD.ID ASC");

        // Only the text changes; the logical-name lists from the builder are kept.
        return sql with { CommandText = text };
    }

    /// <summary>
    /// Companies standard layout: rows are keyed by AccountID, document and branch names come from
    /// joined tables, and documents are filtered on E.DocumentID by ID markers.
    /// </summary>
    private static DailyEntriesSql BuildCompaniesStandard(DailyEntryReadRequest request, ISqlCommandDialect dialect)
    {
        var p = CreateParameters(request, dialect, useDocumentIds: true);
        var documentClause = request.ScanAllDocuments ? string.Empty
            : ExchangeCommand.DocumentFilter("E.DocumentID", p.DocumentMarkers);
        // The subquery's "ParentID <= E.ID" sums every posted line of the current entry and all
        // earlier entries for the same account and currency. The sum is rounded to 4 places, cast
        // to two decimals and defaults to 0 when nothing matches. Rows are ordered by entry ID,
        // then detail ID, so the keyset condition resumes right after the last returned pair.
        var text = $$"""
            SELECT TOP ({{p.Batch}})
                entD.ID AS DetailId, E.Debited AS IsPosted,
                E.ID AS EntryId,
                entD.AccountID AS AccountId,
                entD.AccountID AS EntryAccountId,
                entD.DetailedAccountID AS DetailedAccountId,
                entD.Amount AS Amount,
                ISNULL((
                    SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
                    FROM dbo.tblEntriesDetails d2
                    INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
                    WHERE e2.Debited = 1
                      AND d2.AccountID = entD.AccountID
                      AND d2.CurrencyID = entD.CurrencyID
                      AND d2.ParentID <= E.ID
                ), 0) AS Balance,
                entD.CurrencyID AS CurrencyId,
                entD.Notes AS Notes,
                E.TheDate AS BusinessDate,
                E.RecordID AS RecordId,
                E.DocumentID AS SourceDocumentId,
                D.DocumentName AS DocumentName,
                E.RecordNumber AS DocumentNumber,
                E.EnterTime AS EnterTime,
                E.BranchID AS BranchId,
                cur.CurrencyName AS CurrencyName,
                acc.AccountName AS AccountName,
                acc.AccountNumber AS AccountNumber,
                br.BranchName AS BranchName,
                us.UserName AS UserName
            FROM dbo.tblEntriesDetails entD
            INNER JOIN dbo.tblEntries E ON entD.ParentID = E.ID
            INNER JOIN dbo.tblDocuments D ON E.DocumentID = D.ID
            INNER JOIN dbo.tblCurrencies cur ON cur.ID = entD.CurrencyID
            INNER JOIN dbo.tblAccounts acc ON acc.ID = entD.AccountID
            INNER JOIN dbo.tblBranches br ON br.ID = E.BranchID
            INNER JOIN dbo.tblUsers us ON us.ID = E.UserID
            WHERE E.Debited = 1
              AND entD.Amount <> 0
              AND E.TheDate >= {{p.ScanDate}}
              AND (E.ID > {{p.CursorEntryGreater}} OR (E.ID = {{p.CursorEntryEqual}} AND entD.ID > {{p.CursorDetail}}))
              AND entD.AccountID IN ({{string.Join(",", p.AccountMarkers)}})
              {{documentClause}}
              {{p.ActivationPredicate.Replace("$AccountColumn", "entD.AccountID")}}
            ORDER BY E.ID ASC, entD.ID ASC;
            """;
        return new DailyEntriesSql(text, p.AccountLogicalNames, p.DocumentLogicalNames);
    }

    /// <summary>
    /// Same shape as the standard layout, but AccountId and the account join use DetailedAccountID.
    /// Rows must have a detailed account of a fixed account type, and Balance is a plain SUM
    /// without rounding or cast.
    /// </summary>
    private static DailyEntriesSql BuildCompaniesDetailed(DailyEntryReadRequest request, ISqlCommandDialect dialect)
    {
        var p = CreateParameters(request, dialect, useDocumentIds: true);
        var documentClause = request.ScanAllDocuments ? string.Empty
            : ExchangeCommand.DocumentFilter("E.DocumentID", p.DocumentMarkers);
        var text = $$"""
            SELECT TOP ({{p.Batch}})
                entD.ID AS DetailId, E.Debited AS IsPosted,
                E.ID AS EntryId,
                entD.DetailedAccountID AS AccountId,
                entD.AccountID AS EntryAccountId,
                entD.DetailedAccountID AS DetailedAccountId,
                entD.Amount AS Amount,
                ISNULL((
                    SELECT SUM(d2.Amount)
                    FROM dbo.tblEntriesDetails d2
                    INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
                    WHERE e2.Debited = 1
                      AND d2.DetailedAccountID = entD.DetailedAccountID
                      AND d2.CurrencyID = entD.CurrencyID
                      AND d2.ParentID <= E.ID
                ), 0) AS Balance,
                entD.CurrencyID AS CurrencyId,
                entD.Notes AS Notes,
                E.TheDate AS BusinessDate,
                E.RecordID AS RecordId,
                E.DocumentID AS SourceDocumentId,
                D.DocumentName AS DocumentName,
                E.RecordNumber AS DocumentNumber,
                E.EnterTime AS EnterTime,
                E.BranchID AS BranchId,
                cur.CurrencyName AS CurrencyName,
                acc.AccountName AS AccountName,
                acc.AccountNumber AS AccountNumber,
                br.BranchName AS BranchName,
                us.UserName AS UserName
            FROM dbo.tblEntriesDetails entD
            INNER JOIN dbo.tblEntries E ON entD.ParentID = E.ID
            INNER JOIN dbo.tblDocuments D ON E.DocumentID = D.ID
            INNER JOIN dbo.tblCurrencies cur ON cur.ID = entD.CurrencyID
            INNER JOIN dbo.tblAccounts acc ON acc.ID = entD.DetailedAccountID
            INNER JOIN dbo.tblBranches br ON br.ID = E.BranchID
            INNER JOIN dbo.tblUsers us ON us.ID = E.UserID
            WHERE E.Debited = 1
              AND entD.Amount <> 0
              AND entD.DetailedAccountID IS NOT NULL
              AND acc.AccountType = N'تفصيلي'
              AND E.TheDate >= {{p.ScanDate}}
              AND (E.ID > {{p.CursorEntryGreater}} OR (E.ID = {{p.CursorEntryEqual}} AND entD.ID > {{p.CursorDetail}}))
              AND entD.DetailedAccountID IN ({{string.Join(",", p.AccountMarkers)}})
              {{documentClause}}
              {{p.ActivationPredicate.Replace("$AccountColumn", "entD.DetailedAccountID")}}
            ORDER BY E.ID ASC, entD.ID ASC;
            """;
        return new DailyEntriesSql(text, p.AccountLogicalNames, p.DocumentLogicalNames);
    }

    /// <summary>
    /// Exchange layout: there is no documents or branches join, and the document filter matches
    /// E.DocType against name markers. Columns this schema lacks come back as typed NULLs, so the
    /// column list and order match the other two layouts.
    /// </summary>
    private static DailyEntriesSql BuildExchange(DailyEntryReadRequest request, ISqlCommandDialect dialect)
    {
        var p = CreateParameters(request, dialect, useDocumentIds: false);
        var documentClause = request.ScanAllDocuments ? string.Empty
            : ExchangeCommand.DocumentFilter("E.DocType", p.DocumentMarkers);
        var text = $$"""
            SELECT TOP ({{p.Batch}})
                entD.ID AS DetailId, E.Debited AS IsPosted,
                E.ID AS EntryId,
                entD.AccountID AS AccountId,
                entD.AccountID AS EntryAccountId,
                CAST(NULL AS bigint) AS DetailedAccountId,
                entD.Amount AS Amount,
                ISNULL((
                    SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))
                    FROM dbo.tblEntriesDetails d2
                    INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID
                    WHERE e2.Debited = 1
                      AND d2.AccountID = entD.AccountID
                      AND d2.CurrencyID = entD.CurrencyID
                      AND d2.ParentID <= E.ID
                ), 0) AS Balance,
                entD.CurrencyID AS CurrencyId,
                entD.Notes AS Notes,
                E.TheDate AS BusinessDate,
                E.DocID AS RecordId,
                CAST(NULL AS bigint) AS SourceDocumentId,
                E.DocType AS DocumentName,
                E.DocNumber AS DocumentNumber,
                E.EnterTime AS EnterTime,
                CAST(NULL AS bigint) AS BranchId,
                cur.CurrencyName AS CurrencyName,
                acc.AccountName AS AccountName,
                acc.AccountNumber AS AccountNumber,
                CAST(NULL AS nvarchar(250)) AS BranchName,
                us.UserName AS UserName
            FROM dbo.tblEntriesDetails entD
            INNER JOIN dbo.tblEntries E ON entD.ParentID = E.ID
            INNER JOIN dbo.tblCurrencies cur ON cur.ID = entD.CurrencyID
            INNER JOIN dbo.tblAccounts acc ON acc.ID = entD.AccountID
            INNER JOIN dbo.tblUsers us ON us.ID = E.UserID
            WHERE E.Debited = 1
              AND entD.Amount <> 0
              AND E.TheDate >= {{p.ScanDate}}
              AND (E.ID > {{p.CursorEntryGreater}} OR (E.ID = {{p.CursorEntryEqual}} AND entD.ID > {{p.CursorDetail}}))
              AND entD.AccountID IN ({{string.Join(",", p.AccountMarkers)}})
              {{documentClause}}
              {{p.ActivationPredicate.Replace("$AccountColumn", "entD.AccountID")}}
            ORDER BY E.ID ASC, entD.ID ASC;
            """;
        return new DailyEntriesSql(text, p.AccountLogicalNames, p.DocumentLogicalNames);
    }

    /// <summary>
    /// Marker ordinals follow a fixed order: 0 batch, 1 scan date, 2–4 cursor, then accounts, then
    /// documents, then activation pairs. The observation ceiling in Build counts on exactly this
    /// order and these counts.
    /// </summary>
    private static QueryParameters CreateParameters(
        DailyEntryReadRequest request,
        ISqlCommandDialect dialect,
        bool useDocumentIds)
    {
        var ordinal = 0;
        var batch = dialect.Marker("BatchSize", ordinal++);
        var scanDate = dialect.Marker("ScanFromBusinessDate", ordinal++);
        var cursorEntryGreater = dialect.Marker("CursorEntryIdGreater", ordinal++);
        var cursorEntryEqual = dialect.Marker("CursorEntryIdEqual", ordinal++);
        var cursorDetail = dialect.Marker("CursorDetailId", ordinal++);
        var accountLogicalNames = LogicalNames("AccountId", request.EnabledAccountIds.Count);
        // ToArray runs the Select at once, so account markers take their ordinals before any
        // document marker does. The entry cursor has two markers, Greater and Equal, so that each
        // marker occurs only once in the text.
        var accountMarkers = accountLogicalNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        // With ScanAllDocuments there are no document markers and the builders emit no document
        // clause. Otherwise the count comes from AllowedDocumentIds or AllowedDocumentNames,
        // depending on useDocumentIds.
        var documentLogicalNames = request.ScanAllDocuments
            ? Array.Empty<string>()
            : LogicalNames(useDocumentIds ? "DocumentId" : "DocumentName", useDocumentIds ? request.AllowedDocumentIds.Count : request.AllowedDocumentNames.Count);
        var documentMarkers = documentLogicalNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        
        var activationPredicate = string.Empty;
        // With cutoffs, a row passes only if its account column equals one enabled account and its
        // detail ID exceeds that account's start. For two accounts this gives "AND ((col=a0 AND
        // entD.ID>s0) OR (col=a1 AND entD.ID>s1))".
        if (request.ActivationDetailCutoffs != null)
        {
            var parts = new List<string>();
            for (var i = 0; i < request.EnabledAccountIds.Count; i++)
            {
                // Every enabled account must have a cutoff of 0 or more; the first missing or
                // negative one throws.
                if (!request.ActivationDetailCutoffs.TryGetValue(request.EnabledAccountIds[i], out var cutoff) || cutoff < 0)
                {
                    throw new ArgumentException("Missing DailyEntry activation boundary.");
                }

                var accM = dialect.Marker("ActivationAccount" + i, ordinal++);
                var detM = dialect.Marker("ActivationStart" + i, ordinal++);
                // $AccountColumn is left as a placeholder; each builder substitutes the account
                // column it filters on.
                parts.Add($"($AccountColumn={accM} AND entD.ID>{detM})");
            }
            activationPredicate = "AND (" + string.Join(" OR ", parts) + ")";
        }

        return new QueryParameters(
            Batch: batch,
            ScanDate: scanDate,
            CursorEntryGreater: cursorEntryGreater,
            CursorEntryEqual: cursorEntryEqual,
            CursorDetail: cursorDetail,
            AccountLogicalNames: accountLogicalNames,
            AccountMarkers: accountMarkers,
            DocumentLogicalNames: documentLogicalNames,
            DocumentMarkers: documentMarkers,
            ActivationPredicate: activationPredicate);
    }

    /// <summary>
    /// Produces numbered names, such as ("AccountId", 3) giving AccountId0, AccountId1 and
    /// AccountId2, which the account markers are built from.
    /// </summary>
    private static string[] LogicalNames(string prefix, int count) =>
        Enumerable.Range(0, count).Select(i => $"{prefix}{i}").ToArray();

    /// <summary>
    /// Holds marker text ready to embed in SQL, plus the logical names the builders pass on in
    /// DailyEntriesSql.
    /// </summary>
    private sealed record QueryParameters(
        string Batch,
        string ScanDate,
        string CursorEntryGreater,
        string CursorEntryEqual,
        string CursorDetail,
        IReadOnlyList<string> AccountLogicalNames,
        IReadOnlyList<string> AccountMarkers,
        IReadOnlyList<string> DocumentLogicalNames,
        IReadOnlyList<string> DocumentMarkers,
        string ActivationPredicate);
}
