/*
 * Builds the SQL text and parameter-name lists for reading posted daily-entry detail rows in
 * batches, for one of three source shapes: standard Companies, detailed-account Companies, or
 * Exchange. Build validates the request and dispatches on schema flavor and source variant to one
 * builder; that builder gets its placeholders from CreateParameters. CreateParameters numbers the
 * placeholders in one fixed order: five fixed values, then accounts, then documents, then
 * activation pairs. In observation mode, Build rewrites the finished text by exact string
 * replacement, so its search strings must match the builders' literal SQL character for character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;

internal static class DailyEntriesQueryBuilder
{
    /// <summary>
    /// Holds the placeholder text produced by the dialect for one query, and the logical names of
    /// the account and document lists in marker order. ActivationPredicate is either empty or a
    /// clause that still contains the $AccountColumn token; each builder replaces that token with
    /// its own column.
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
    /// <summary>
    /// Returns the query for the request's schema flavor and source variant. The batch size must be
    /// between 1 and 1000. With observation mode off, the builder's SQL is returned unchanged;
    /// otherwise the text is loosened and given one extra ceiling placeholder.
    /// </summary>
    public static DailyEntriesSql Build(
        DailyEntryReadRequest request,
        ISqlCommandDialect dialect)
    {
        Guard.NotNull(dialect);
        if (request.BatchSize is < 1 or > 1_000)
            throw new ArgumentOutOfRangeException(nameof(request.BatchSize));

        // The detailed-account variant is rejected for any flavor but Companies. As a result, the
        // Exchange arm of the switch below never receives that variant, even though it matches any
        // variant.
        if (request.SourceVariant == DailyEntrySourceVariant.CompaniesDetailedAccount &&
            request.SchemaFlavor != ExchangeSchemaFlavor.Companies)
        {
            throw new NotSupportedException(
                "Legacy detailed-account DailyEntries source exists only for Companies schema.");
        }

        var sql = (request.SchemaFlavor, request.SourceVariant) switch
        {
            (ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.CompaniesStandard) =>
                BuildCompaniesStandard(request, dialect),
            (ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.CompaniesDetailedAccount) =>
                BuildCompaniesDetailed(request, dialect),
            (ExchangeSchemaFlavor.Exchange, _) => BuildExchange(request, dialect),
            _ => throw new ArgumentOutOfRangeException(nameof(request.SchemaFlavor))
        };
        // Everything below rewrites text produced by the builders. Replace here is ordinal and
        // case-sensitive, so "WHERE E.Debited = 1" matches only the outer filter and not the
        // balance subquery's "WHERE e2.Debited = 1". Posted-only filtering therefore still applies
        // to Balance.
        if (!request.ObservationMode) return sql;

        var text = sql.CommandText
            .Replace("WHERE E.Debited = 1", "WHERE 1=1")
            .Replace("AND entD.Amount <> 0", "")
            .Replace("ORDER BY E.ID ASC, entD.ID ASC", "ORDER BY entD.ID ASC");
        // Locates the keyset cursor line, from "AND (E.ID >" up to its line feed. The carriage
        // return before that line feed is included.
        var start = text.IndexOf("AND (E.ID >", StringComparison.Ordinal);
        var end = text.IndexOf("\n", start, StringComparison.Ordinal);
        var cursor = text.Substring(start, end - start);
        // Turns "(E.ID > a OR (E.ID = b AND entD.ID > c))" into "(0 <= a AND (0 <= b AND entD.ID >
        // c))". The entry markers stay in the text but only need to be non-negative, so paging
        // relies on the detail ID alone. This matches the ORDER BY entD.ID set above.
        var replacement = cursor.Replace("E.ID >", "0 <=")
            .Replace("E.ID =", "0 <=")
            .Replace(" OR ", " AND ");
        text = text.Replace(cursor, replacement);
        // For an exact detail lookup, the account-list filter and the scan-date filter are each
        // wrapped as "AND (... OR 1=1)", which makes both always true. Substring(4) strips the
        // leading "AND ". The account column searched for must be the same one the chosen builder
        // used in its IN list.
        if (request.ExactDetailLookup)
        {
            var detailColumn = request.SourceVariant ==
                               DailyEntrySourceVariant.CompaniesDetailedAccount
                ? "entD.DetailedAccountID"
                : "entD.AccountID";
            start = text.IndexOf("AND " + detailColumn + " IN", StringComparison.Ordinal);
            end = text.IndexOf("\n", start, StringComparison.Ordinal);
            var predicate = text.Substring(start, end - start);
            text = text.Replace(predicate, "AND (" + predicate.Substring(4) + " OR 1=1)");
            start = text.IndexOf("AND E.TheDate >=", StringComparison.Ordinal);
            end = text.IndexOf("\n", start, StringComparison.Ordinal);
            predicate = text.Substring(start, end - start);
            text = text.Replace(predicate, "AND (" + predicate.Substring(4) + " OR 1=1)");
        }
        // Computes the next free ordinal, counted the same way CreateParameters assigns them: five
        // fixed markers, one per account, one per document, and two per account when activation
        // cutoffs exist. Example: 3 accounts, 2 documents and cutoffs give 5+3+2+6 = 16, so the
        // ceiling becomes ordinal 16 after ordinals 0 to 15. When all documents are scanned,
        // DocumentLogicalNames is empty and adds nothing.
        var observationParameters = 5 + sql.AccountLogicalNames.Count +
                                    sql.DocumentLogicalNames.Count +
                                    (request.ActivationDetailCutoffs is null
                                        ? 0
                                        : request.EnabledAccountIds.Count * 2);
        // Inserts an upper bound on detail ID just before the rewritten ORDER BY, so an
        // observation read stops at a caller-supplied ceiling.
        text = text.Replace(
            "ORDER BY entD.ID ASC",
            "AND entD.ID <= " +
            dialect.Marker("ObservationCeiling", observationParameters) +
            " ORDER BY entD.ID ASC");
        return sql with { CommandText = text };
    }

    /// <summary>
    /// Builds the standard Companies query. Rows are keyed by the main account, documents are
    /// filtered by numeric document ID, and the results are joined to documents, currencies,
    /// accounts, branches and users.
    /// </summary>
    private static DailyEntriesSql BuildCompaniesStandard(
        DailyEntryReadRequest request,
        ISqlCommandDialect dialect)
    {
        var p = CreateParameters(request, dialect, true);
        // When all documents are scanned, this line becomes blank in the SQL. Otherwise it
        // contributes an AND clause with one marker per allowed document ID.
        var documents = request.ScanAllDocuments ? string.Empty :
            " AND E.DocumentID IN (" + string.Join(",", p.DocumentMarkers) + ")";
        // Balance is a running total: the sum of posted detail amounts for the same account and
        // currency across every entry whose ID is at most this row's entry. That sum is rounded to
        // 4 places and cast to numeric(20,2), and becomes 0 when there are no rows. The cursor
        // clause and the ORDER BY on (E.ID, entD.ID) form a keyset: the next batch resumes
        // strictly after the last (entry, detail) pair returned.
        var text = "SELECT TOP (" + p.Batch + ")\r\n" +
            "    entD.ID AS DetailId, E.Debited AS IsPosted,\r\n" +
            "    E.ID AS EntryId,\r\n" +
            "    entD.AccountID AS AccountId,\r\n" +
            "    entD.AccountID AS EntryAccountId,\r\n" +
            "    entD.DetailedAccountID AS DetailedAccountId,\r\n" +
            "    entD.Amount AS Amount,\r\n" +
            "    ISNULL((\r\n" +
            "        SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))\r\n" +
            "        FROM dbo.tblEntriesDetails d2\r\n" +
            "        INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID\r\n" +
            "        WHERE e2.Debited = 1\r\n" +
            "          AND d2.AccountID = entD.AccountID\r\n" +
            "          AND d2.CurrencyID = entD.CurrencyID\r\n" +
            "          AND d2.ParentID <= E.ID\r\n" +
            "    ), 0) AS Balance,\r\n" +
            "    entD.CurrencyID AS CurrencyId,\r\n" +
            "    entD.Notes AS Notes,\r\n" +
            "    E.TheDate AS BusinessDate,\r\n" +
            "    E.RecordID AS RecordId,\r\n" +
            "    E.DocumentID AS SourceDocumentId,\r\n" +
            "    D.DocumentName AS DocumentName,\r\n" +
            "    E.RecordNumber AS DocumentNumber,\r\n" +
            "    E.EnterTime AS EnterTime,\r\n" +
            "    E.BranchID AS BranchId,\r\n" +
            "    cur.CurrencyName AS CurrencyName,\r\n" +
            "    acc.AccountName AS AccountName,\r\n" +
            "    acc.AccountNumber AS AccountNumber,\r\n" +
            "    br.BranchName AS BranchName,\r\n" +
            "    us.UserName AS UserName\r\n" +
            "FROM dbo.tblEntriesDetails entD\r\n" +
            "INNER JOIN dbo.tblEntries E ON entD.ParentID = E.ID\r\n" +
            "INNER JOIN dbo.tblDocuments D ON E.DocumentID = D.ID\r\n" +
            "INNER JOIN dbo.tblCurrencies cur ON cur.ID = entD.CurrencyID\r\n" +
            "INNER JOIN dbo.tblAccounts acc ON acc.ID = entD.AccountID\r\n" +
            "INNER JOIN dbo.tblBranches br ON br.ID = E.BranchID\r\n" +
            "INNER JOIN dbo.tblUsers us ON us.ID = E.UserID\r\n" +
            "WHERE E.Debited = 1\r\n" +
            "  AND entD.Amount <> 0\r\n" +
            "  AND E.TheDate >= " + p.ScanDate + "\r\n" +
            "  AND (E.ID > " + p.CursorEntryGreater +
            " OR (E.ID = " + p.CursorEntryEqual + " AND entD.ID > " + p.CursorDetail + "))\r\n" +
            "  AND entD.AccountID IN (" + string.Join(",", p.AccountMarkers) + ")\r\n" +
            "  " + documents + "\r\n" +
            "  " + p.ActivationPredicate.Replace("$AccountColumn", "entD.AccountID") + "\r\n" +
            "ORDER BY E.ID ASC, entD.ID ASC;";
        return new DailyEntriesSql(text, p.AccountLogicalNames, p.DocumentLogicalNames);
    }

    /// <summary>
    /// Builds the detailed-account Companies query. AccountId, the account join, the IN list, the
    /// running balance and the activation column all use DetailedAccountID, while EntryAccountId
    /// keeps the main AccountID.
    /// </summary>
    private static DailyEntriesSql BuildCompaniesDetailed(
        DailyEntryReadRequest request,
        ISqlCommandDialect dialect)
    {
        var p = CreateParameters(request, dialect, true);
        var documents = request.ScanAllDocuments ? string.Empty :
            " AND E.DocumentID IN (" + string.Join(",", p.DocumentMarkers) + ")";
        // Unlike the other two builders, this balance sums amounts without ROUND or CAST. Extra
        // filters drop rows with no detailed account and require the joined account to have one
        // fixed AccountType value.
        var text = "SELECT TOP (" + p.Batch + ")\r\n" +
            "    entD.ID AS DetailId, E.Debited AS IsPosted,\r\n" +
            "    E.ID AS EntryId,\r\n" +
            "    entD.DetailedAccountID AS AccountId,\r\n" +
            "    entD.AccountID AS EntryAccountId,\r\n" +
            "    entD.DetailedAccountID AS DetailedAccountId,\r\n" +
            "    entD.Amount AS Amount,\r\n" +
            "    ISNULL((\r\n" +
            "        SELECT SUM(d2.Amount)\r\n" +
            "        FROM dbo.tblEntriesDetails d2\r\n" +
            "        INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID\r\n" +
            "        WHERE e2.Debited = 1\r\n" +
            "          AND d2.DetailedAccountID = entD.DetailedAccountID\r\n" +
            "          AND d2.CurrencyID = entD.CurrencyID\r\n" +
            "          AND d2.ParentID <= E.ID\r\n" +
            "    ), 0) AS Balance,\r\n" +
            "    entD.CurrencyID AS CurrencyId,\r\n" +
            "    entD.Notes AS Notes,\r\n" +
            "    E.TheDate AS BusinessDate,\r\n" +
            "    E.RecordID AS RecordId,\r\n" +
            "    E.DocumentID AS SourceDocumentId,\r\n" +
            "    D.DocumentName AS DocumentName,\r\n" +
            "    E.RecordNumber AS DocumentNumber,\r\n" +
            "    E.EnterTime AS EnterTime,\r\n" +
            "    E.BranchID AS BranchId,\r\n" +
            "    cur.CurrencyName AS CurrencyName,\r\n" +
            "    acc.AccountName AS AccountName,\r\n" +
            "    acc.AccountNumber AS AccountNumber,\r\n" +
            "    br.BranchName AS BranchName,\r\n" +
            "    us.UserName AS UserName\r\n" +
            "FROM dbo.tblEntriesDetails entD\r\n" +
            "INNER JOIN dbo.tblEntries E ON entD.ParentID = E.ID\r\n" +
            "INNER JOIN dbo.tblDocuments D ON E.DocumentID = D.ID\r\n" +
            "INNER JOIN dbo.tblCurrencies cur ON cur.ID = entD.CurrencyID\r\n" +
            "INNER JOIN dbo.tblAccounts acc ON acc.ID = entD.DetailedAccountID\r\n" +
            "INNER JOIN dbo.tblBranches br ON br.ID = E.BranchID\r\n" +
            "INNER JOIN dbo.tblUsers us ON us.ID = E.UserID\r\n" +
            "WHERE E.Debited = 1\r\n" +
            "  AND entD.Amount <> 0\r\n" +
            "  AND entD.DetailedAccountID IS NOT NULL\r\n" +
            "  AND acc.AccountType = N'تفصيلي'\r\n" +
            "  AND E.TheDate >= " + p.ScanDate + "\r\n" +
            "  AND (E.ID > " + p.CursorEntryGreater +
            " OR (E.ID = " + p.CursorEntryEqual + " AND entD.ID > " + p.CursorDetail + "))\r\n" +
            "  AND entD.DetailedAccountID IN (" + string.Join(",", p.AccountMarkers) + ")\r\n" +
            "  " + documents + "\r\n" +
            "  " + p.ActivationPredicate.Replace("$AccountColumn", "entD.DetailedAccountID") + "\r\n" +
            "ORDER BY E.ID ASC, entD.ID ASC;";
        return new DailyEntriesSql(text, p.AccountLogicalNames, p.DocumentLogicalNames);
    }

    /// <summary>
    /// Builds the Exchange query. This schema has no document or branch joins, so the document
    /// filter matches names in E.DocType, and DetailedAccountId, SourceDocumentId, BranchId and
    /// BranchName are returned as typed NULLs to keep the same column set as the Companies queries.
    /// </summary>
    private static DailyEntriesSql BuildExchange(
        DailyEntryReadRequest request,
        ISqlCommandDialect dialect)
    {
        // Passing false selects AllowedDocumentNames, with logical names DocumentName0,
        // DocumentName1 and so on, instead of numeric document IDs.
        var p = CreateParameters(request, dialect, false);
        var documents = request.ScanAllDocuments ? string.Empty :
            " AND E.DocType IN (" + string.Join(",", p.DocumentMarkers) + ")";
        var text = "SELECT TOP (" + p.Batch + ")\r\n" +
            "    entD.ID AS DetailId, E.Debited AS IsPosted,\r\n" +
            "    E.ID AS EntryId,\r\n" +
            "    entD.AccountID AS AccountId,\r\n" +
            "    entD.AccountID AS EntryAccountId,\r\n" +
            "    CAST(NULL AS bigint) AS DetailedAccountId,\r\n" +
            "    entD.Amount AS Amount,\r\n" +
            "    ISNULL((\r\n" +
            "        SELECT CAST(ROUND(SUM(d2.Amount), 4) AS numeric(20,2))\r\n" +
            "        FROM dbo.tblEntriesDetails d2\r\n" +
            "        INNER JOIN dbo.tblEntries e2 ON e2.ID = d2.ParentID\r\n" +
            "        WHERE e2.Debited = 1\r\n" +
            "          AND d2.AccountID = entD.AccountID\r\n" +
            "          AND d2.CurrencyID = entD.CurrencyID\r\n" +
            "          AND d2.ParentID <= E.ID\r\n" +
            "    ), 0) AS Balance,\r\n" +
            "    entD.CurrencyID AS CurrencyId,\r\n" +
            "    entD.Notes AS Notes,\r\n" +
            "    E.TheDate AS BusinessDate,\r\n" +
            "    E.DocID AS RecordId,\r\n" +
            "    CAST(NULL AS bigint) AS SourceDocumentId,\r\n" +
            "    E.DocType AS DocumentName,\r\n" +
            "    E.DocNumber AS DocumentNumber,\r\n" +
            "    E.EnterTime AS EnterTime,\r\n" +
            "    CAST(NULL AS bigint) AS BranchId,\r\n" +
            "    cur.CurrencyName AS CurrencyName,\r\n" +
            "    acc.AccountName AS AccountName,\r\n" +
            "    acc.AccountNumber AS AccountNumber,\r\n" +
            "    CAST(NULL AS nvarchar(250)) AS BranchName,\r\n" +
            "    us.UserName AS UserName\r\n" +
            "FROM dbo.tblEntriesDetails entD\r\n" +
            "INNER JOIN dbo.tblEntries E ON entD.ParentID = E.ID\r\n" +
            "INNER JOIN dbo.tblCurrencies cur ON cur.ID = entD.CurrencyID\r\n" +
            "INNER JOIN dbo.tblAccounts acc ON acc.ID = entD.AccountID\r\n" +
            "INNER JOIN dbo.tblUsers us ON us.ID = E.UserID\r\n" +
            "WHERE E.Debited = 1\r\n" +
            "  AND entD.Amount <> 0\r\n" +
            "  AND E.TheDate >= " + p.ScanDate + "\r\n" +
            "  AND (E.ID > " + p.CursorEntryGreater +
            " OR (E.ID = " + p.CursorEntryEqual + " AND entD.ID > " + p.CursorDetail + "))\r\n" +
            "  AND entD.AccountID IN (" + string.Join(",", p.AccountMarkers) + ")\r\n" +
            "  " + documents + "\r\n" +
            "  " + p.ActivationPredicate.Replace("$AccountColumn", "entD.AccountID") + "\r\n" +
            "ORDER BY E.ID ASC, entD.ID ASC;";
        return new DailyEntriesSql(text, p.AccountLogicalNames, p.DocumentLogicalNames);
    }

    /// <summary>
    /// Creates every placeholder for one query, with a single ordinal counter increasing across all
    /// of them. The order is BatchSize, ScanFromBusinessDate, the two cursor-entry markers and
    /// CursorDetailId (ordinals 0 to 4), then the account markers, then the document markers, then
    /// one account/start pair per enabled account. Build's observation ordinal depends on this
    /// count and order.
    /// </summary>
    private static QueryParameters CreateParameters(
        DailyEntryReadRequest request,
        ISqlCommandDialect dialect,
        bool useDocumentIds)
    {
        var ordinal = 0;
        var batch = dialect.Marker("BatchSize", ordinal++);
        var scanDate = dialect.Marker("ScanFromBusinessDate", ordinal++);
        // The cursor entry value gets two separately named markers, one for the "greater"
        // comparison and one for the "equal" comparison.
        var cursorEntryGreater = dialect.Marker("CursorEntryIdGreater", ordinal++);
        var cursorEntryEqual = dialect.Marker("CursorEntryIdEqual", ordinal++);
        var cursorDetail = dialect.Marker("CursorDetailId", ordinal++);
        var accountNames = LogicalNames("AccountId", request.EnabledAccountIds.Count);
        var accountMarkers = accountNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        // When all documents are scanned, no document names or markers are created, and the
        // ordinals skip straight to the activation pairs.
        var documentNames = request.ScanAllDocuments
            ? Array.Empty<string>()
            : LogicalNames(useDocumentIds ? "DocumentId" : "DocumentName",
                useDocumentIds ? request.AllowedDocumentIds.Count : request.AllowedDocumentNames.Count);
        var documentMarkers = documentNames.Select(n => dialect.Marker(n, ordinal++)).ToArray();
        var activationPredicate = string.Empty;
        // Activation cutoffs are optional. When present, every enabled account must have a
        // non-negative cutoff in the dictionary, or an ArgumentException is thrown before any SQL
        // is returned.
        if (request.ActivationDetailCutoffs is not null)
        {
            var clauses = new List<string>();
            for (var index = 0; index < request.EnabledAccountIds.Count; index++)
            {
                if (!request.ActivationDetailCutoffs.TryGetValue(
                        request.EnabledAccountIds[index], out var cutoff) ||
                    cutoff < 0L)
                    throw new ArgumentException("Missing DailyEntry activation boundary.");
                // Each account gets its own clause, "($AccountColumn=account AND entD.ID>start)".
                // The clauses are joined with OR, so a row passes only if its detail ID is past
                // the cutoff for its own account. The marker names carry the account's list index,
                // for example ActivationAccount0 and ActivationStart0.
                var account = dialect.Marker("ActivationAccount" + index, ordinal++);
                var start = dialect.Marker("ActivationStart" + index, ordinal++);
                clauses.Add("($AccountColumn=" + account + " AND entD.ID>" + start + ")");
            }
            activationPredicate = "AND (" + string.Join(" OR ", clauses) + ")";
        }
        return new QueryParameters(batch, scanDate, cursorEntryGreater, cursorEntryEqual, cursorDetail, accountNames, accountMarkers, documentNames, documentMarkers, activationPredicate);
    }

    /// <summary>
    /// Produces prefix-plus-index names starting at zero; for example, ("AccountId", 3) gives
    /// AccountId0, AccountId1 and AccountId2.
    /// </summary>
    private static string[] LogicalNames(string prefix, int count) =>
        Enumerable.Range(0, count).Select(i => prefix + i.ToString()).ToArray();
}
