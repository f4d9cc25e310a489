/*
 * Produces account statements and short movement summaries from posted exchange journal lines.
 * Each method sends one batch that starts with the account header. For detailed statements, the
 * batch adds an optional opening-balance query and then the movement query. The reader must walk
 * the result sets in the order the SQL was appended. Running balances are computed in memory per
 * currency from the opening amount, plus each movement in date, entry and detail order. One
 * closing line per currency follows the movements.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.AutoReply;

/// <summary>
/// Posted journal lines of one account. A positive amount is a credit (owed to the customer), a
/// negative one a debit; running balances are kept per currency.
/// </summary>
public sealed class AccountStatementSourceReader(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    : IAccountStatementSourceReader
{
    /// <summary>
    /// Shared join of detail lines to their entry and currency, used by every query here.
    /// </summary>
    private const string From = """
        FROM dbo.tblEntriesDetails d
        INNER JOIN dbo.tblEntries e ON e.ID = d.ParentID
        INNER JOIN dbo.tblCurrencies cur ON cur.ID = d.CurrencyID
        """;

    public async Task<AccountStatementSnapshot> ReadDetailedAsync(
        ExchangeSchemaCompatibility compatibility,
        AccountStatementReadRequest request,
        CancellationToken cancellationToken)
    {
        var p = new ExchangeParameters(dialect);
        var sql = Header(p, request.ExchangeAccountId);
        // Called once for the opening query and once for movements. The suffix keeps the parameter
        // names of the two calls distinct within one command.
        string Scope(string suffix)
        {
            var where = "e.Debited = 1 AND " + p.AccountFilter(compatibility.SupportsDetailedAccounts, request.ExchangeAccountId, suffix);
            return request.CurrencyId is { } currency
                ? where + " AND d.CurrencyID = " + p.Add("CurrencyId" + suffix, DbType.Int64, currency)
                : where;
        }
        // An opening balance needs a start date; without one the movements already begin at the
        // first posting.
        var opening = request.IncludeOpeningBalance && request.PeriodStart is not null;
        if (opening)
        {
            // Opening sums cover dates before the start day's midnight, and movements start at
            // that midnight, so each posting is counted exactly once.
            sql += $"""
                SELECT d.CurrencyID AS CurrencyId, cur.CurrencyName AS CurrencyName,
                    CAST(ROUND(SUM(d.Amount), 4) AS numeric(20,2)) AS Amount
                {From}
                WHERE {Scope("Opening")} AND e.TheDate < {p.Add("OpeningBefore", DbType.DateTime, request.PeriodStart!.Value.ToDateTime(TimeOfDay.MinValue))}
                GROUP BY d.CurrencyID, cur.CurrencyName
                ORDER BY d.CurrencyID;

                """;
        }
        // The companies schema takes document name and number from a joined documents table; the
        // other schema reads them from the entry itself.
        var companies = compatibility.SchemaFlavor == ExchangeSchemaFlavor.Companies;
        var where = Scope(string.Empty);
        // No start date means movements from the first posting up to the end date.
        if (request.PeriodStart is { } start)
            where += " AND e.TheDate >= " + p.Add("PeriodStart", DbType.DateTime, start.ToDateTime(TimeOfDay.MinValue));
        where += " AND " + BusinessDateSqlBoundary.Predicate(
            "e.TheDate", p.Add("PeriodEnd", DbType.DateTime, BusinessDateSqlBoundary.Parameter(request.PeriodEnd)), request.PeriodEnd);
        // Ordering by date, entry and detail fixes the running-balance sequence.
        sql += $"""
            SELECT e.ID AS EntryId, d.ID AS DetailId, d.CurrencyID AS CurrencyId, cur.CurrencyName AS CurrencyName,
                d.Amount AS Amount, e.TheDate AS BusinessDate, d.Notes AS Notes,
                {(companies ? "doc.DocumentName" : "e.DocType")} AS DocumentName,
                {(companies ? "e.RecordNumber" : "e.DocNumber")} AS DocumentNumber
            {From}
            {(companies ? "LEFT JOIN dbo.tblDocuments doc ON doc.ID = e.DocumentID" : "")}
            WHERE {where}
            ORDER BY e.TheDate ASC, e.ID ASC, d.ID ASC;
            """;

        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = Create(connection, dialect, sql, p);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var (name, number) = await ReadHeaderAsync(reader, cancellationToken).ConfigureAwait(false);
        var lines = new List<AccountStatementLine>();
        // Sorted by currency id, so closing lines come out in currency order.
        var balances = new SortedDictionary<long, (string Currency, decimal Amount)>();
        // Reads only when the opening query was appended; otherwise the next result would already
        // be the movements.
        if (opening)
        {
            await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var amount = Decimal(reader, "Amount");
                balances[Int64(reader, "CurrencyId")] = (Text(reader, "CurrencyName"), amount);
                lines.Add(BalanceLine(AccountStatementRowKind.OpeningBalance, Int64(reader, "CurrencyId"),
                    Text(reader, "CurrencyName"), amount, request.PeriodStart, "رصيد سابق"));
            }
        }
        // Movements are always the result after the ones already read.
        await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var currencyId = Int64(reader, "CurrencyId");
            var currency = Text(reader, "CurrencyName");
            var amount = Decimal(reader, "Amount");
            // A currency with no opening balance starts from zero. For example, opening 100
            // followed by a movement of -30 gives a debit of 30 and a running balance of 70 on the
            // positive label.
            var balance = (balances.TryGetValue(currencyId, out var previous) ? previous.Amount : 0) + amount;
            balances[currencyId] = (currency, balance);
            // Amount splits into debit (negated when negative) or credit (when positive). The
            // balance is shown as its absolute value with a label, and a missing date falls back
            // to the default.
            lines.Add(new AccountStatementLine(
                AccountStatementRowKind.Movement, currencyId, currency,
                amount < 0 ? -amount : 0, amount > 0 ? amount : 0,
                Math.Abs(balance), State(balance),
                BusinessDate.FromDateTime(NullableDateTime(reader, "BusinessDate") ?? default),
                Int64(reader, "EntryId"), Int64(reader, "DetailId"),
                NullableInt64(reader, "DocumentNumber"), NullableText(reader, "DocumentName"), NullableText(reader, "Notes")));
        }
        // Each currency seen, in the opening or the movements, gets one closing line at the period
        // end.
        foreach (var (currencyId, closing) in balances)
            lines.Add(BalanceLine(AccountStatementRowKind.ClosingBalance, currencyId, closing.Currency, closing.Amount, request.PeriodEnd, null));
        return new AccountStatementSnapshot(
            request.ExchangeAccountId, name, number ?? string.Empty, request.PeriodStart, request.PeriodEnd, request.CurrencyId, lines);
    }

    /// <summary>
    /// Net posted movement per currency over today, the last 7 days or the month to date.
    /// </summary>
    public async Task<AccountSummaryBalanceSnapshot> ReadLegacySummaryAsync(
        ExchangeSchemaCompatibility compatibility,
        long exchangeAccountId,
        string actionCode,
        BusinessDate businessDate,
        CancellationToken cancellationToken)
    {
        // Week covers seven days ending on the business date: the 10th gives a start on the 4th.
        // Month starts on day 1 of that month. Any other code throws before the database is
        // opened.
        var (start, caption) = actionCode switch
        {
            "Statement.Summary.Today" => (businessDate, "ملخص حركة اليوم"),
            "Statement.Summary.Week" => (businessDate.AddDays(-6), "ملخص حركة الأسبوع"),
            "Statement.Summary.Month" => (new BusinessDate(businessDate.Year, businessDate.Month, 1), "ملخص حركة الشهر"),
            _ => throw new ArgumentOutOfRangeException(nameof(actionCode)),
        };
        var p = new ExchangeParameters(dialect);
        // Header plus one grouped query; the HAVING drops currencies whose rounded net is 0.00.
        var sql = Header(p, exchangeAccountId) + $"""
            SELECT d.CurrencyID AS CurrencyId, cur.CurrencyName AS CurrencyName,
                CAST(ROUND(SUM(d.Amount), 4) AS numeric(20,2)) AS Amount
            {From}
            WHERE e.Debited = 1 AND {p.AccountFilter(compatibility.SupportsDetailedAccounts, exchangeAccountId)}
              AND e.TheDate >= {p.Add("PeriodStart", DbType.DateTime, start.ToDateTime(TimeOfDay.MinValue))}
              AND {BusinessDateSqlBoundary.Predicate("e.TheDate", p.Add("PeriodEnd", DbType.DateTime, BusinessDateSqlBoundary.Parameter(businessDate)), businessDate)}
            GROUP BY d.CurrencyID, cur.CurrencyName
            HAVING CAST(ROUND(SUM(d.Amount), 4) AS numeric(20,2)) <> 0
            ORDER BY d.CurrencyID;
            """;
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = Create(connection, dialect, sql, p);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var (name, number) = await ReadHeaderAsync(reader, cancellationToken).ConfigureAwait(false);
        await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
        var lines = new List<AccountSummaryBalanceLine>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            lines.Add(new AccountSummaryBalanceLine(Int64(reader, "CurrencyId"), Text(reader, "CurrencyName"), Decimal(reader, "Amount")));
        return new AccountSummaryBalanceSnapshot(exchangeAccountId, name, number ?? string.Empty, caption, lines);
    }

    /// <summary>
    /// The trailing line break lets later queries be appended to the same batch.
    /// </summary>
    private static string Header(ExchangeParameters p, long accountId) =>
        "SELECT AccountName, AccountNumber FROM dbo.tblAccounts WHERE ID = "
        + p.Add("HeaderAccountId", DbType.Int64, accountId) + ";\r\n";

    /// <summary>
    /// Consumes only the first row of the header result; the caller still advances to the next
    /// result.
    /// </summary>
    private static async Task<(string Name, string? Number)> ReadHeaderAsync(
        System.Data.Common.DbDataReader reader, CancellationToken cancellationToken) =>
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? (Text(reader, "AccountName"), NullableText(reader, "AccountNumber"))
            : (string.Empty, null);

    /// <summary>
    /// A positive balance gets the first label; zero or negative gets the second.
    /// </summary>
    private static string State(decimal balance) => balance > 0 ? "لكم" : "عليكم";

    /// <summary>
    /// Opening and closing lines carry no entry, detail or document fields, only the amount split,
    /// the absolute balance and the label.
    /// </summary>
    private static AccountStatementLine BalanceLine(
        AccountStatementRowKind kind, long currencyId, string currency, decimal balance, BusinessDate? date, string? notes) =>
        new(kind, currencyId, currency, balance < 0 ? -balance : 0, balance > 0 ? balance : 0,
            Math.Abs(balance), State(balance), date, null, null, null, null, notes);
}
