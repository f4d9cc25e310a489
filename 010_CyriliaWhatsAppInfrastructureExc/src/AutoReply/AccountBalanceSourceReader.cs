/*
 * Builds a per-currency balance of one exchange account up to a business date. One batch holds two
 * queries: the account header, then posted detail amounts summed by currency. The reader walks the
 * results in that order. A missing account still yields a snapshot, with an empty name and null
 * number.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.AutoReply;

/// <summary>
/// Posted balance per currency through the end of the business date. A positive amount is owed
/// to the customer.
/// </summary>
public sealed class AccountBalanceSourceReader(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    : IAccountBalanceSourceReader
{
    public async Task<AccountBalanceSnapshot> ReadAsync(
        ExchangeSchemaCompatibility compatibility,
        long exchangeAccountId,
        BusinessDate asOfBusinessDate,
        bool includeZeroBalances,
        CancellationToken cancellationToken)
    {
        // One parameter collector serves the header and the balance query, so both share one
        // command.
        var parameters = new ExchangeParameters(dialect);
        var header = "SELECT AccountName, AccountNumber FROM dbo.tblAccounts WHERE ID = "
            + parameters.Add("HeaderAccountId", DbType.Int64, exchangeAccountId) + ";";
        // Which detail rows belong to the account depends on whether the schema supports detailed
        // accounts.
        var filter = parameters.AccountFilter(compatibility.SupportsDetailedAccounts, exchangeAccountId);
        // The end bound comes from the business date and includes entries up to the end of that
        // date.
        var end = BusinessDateSqlBoundary.Predicate(
            "e.TheDate", parameters.Add("EndDate", DbType.DateTime, BusinessDateSqlBoundary.Parameter(asOfBusinessDate)), asOfBusinessDate);
        // Sums are rounded to four places, then cast to two. For example 12.3456 becomes 12.35.
        // Without includeZeroBalances, the HAVING drops currencies whose rounded sum is 0.00, such
        // as a net of 0.004.
        var sql = header + $"""

            SELECT d.CurrencyID AS CurrencyId, cur.CurrencyName AS CurrencyName,
                CAST(ROUND(SUM(d.Amount), 4) AS numeric(20,2)) AS Amount
            FROM dbo.tblEntriesDetails d
            INNER JOIN dbo.tblEntries e ON e.ID = d.ParentID
            INNER JOIN dbo.tblCurrencies cur ON cur.ID = d.CurrencyID
            WHERE e.Debited = 1 AND {filter} AND {end}
            GROUP BY d.CurrencyID, cur.CurrencyName
            {(includeZeroBalances ? "" : "HAVING CAST(ROUND(SUM(d.Amount), 4) AS numeric(20,2)) <> 0")}
            ORDER BY d.CurrencyID;
            """;
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = Create(connection, dialect, sql, parameters);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Stay empty and null when the header query finds no account.
        string name = string.Empty;
        string? number = null;
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            name = Text(reader, "AccountName");
            number = NullableText(reader, "AccountNumber");
        }
        // The advance runs whether or not the header had a row, so the balance rows are always
        // read from the second result.
        await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
        var lines = new List<AccountBalanceLine>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            lines.Add(new AccountBalanceLine(Int64(reader, "CurrencyId"), Text(reader, "CurrencyName"), Decimal(reader, "Amount")));
        return new AccountBalanceSnapshot(exchangeAccountId, name, number, asOfBusinessDate, lines);
    }
}
