/*
 * Reads account candidates for import from the exchange database's dbo.tblAccounts. Every public
 * lookup goes through ReadAsync, which opens a connection, derives the source identity and display
 * name from it, and turns each row into a candidate. The source key is the account id as invariant
 * text, so ReadByKeyAsync can parse it back. An unavailable variant throws for every call when no
 * such database is configured.
 */
using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Accounts;

/// <summary>
/// Reads dbo.tblAccounts as import candidates keyed by the account id. Lookups that find no
/// account, or a key from another source, return null.
/// </summary>
public sealed class ExchangeAccountCatalogReader(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    : IExchangeAccountCatalogReader
{
    /// <summary>
    /// {0} is the row limit: a literal 1 for id lookups, or a parameter marker for paged searches.
    /// </summary>
    private const string Select = "SELECT TOP ({0}) ID, AccountName, AccountNumber FROM dbo.tblAccounts";

    public async Task<ExchangeAccountCandidate> ReadCurrentByIdAsync(long exchangeAccountId, CancellationToken cancellationToken)
    {
        // Missing id gives an empty list, so FirstOrDefault returns null.
        var rows = await ReadAsync(
            string.Format(CultureInfo.InvariantCulture, Select, 1) + " WHERE ID = " + dialect.Marker("AccountId", 0) + ";",
            [("AccountId", DbType.Int64, exchangeAccountId)],
            cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault()!;
    }

    public Task<IReadOnlyList<ExchangeAccountCandidate>> SearchAsync(ExchangeAccountSearchRequest request, CancellationToken cancellationToken)
    {
        // When normalization leaves null, no WHERE is added and the first PageSize rows by ID come
        // back.
        var search = AccountSourceIdentity.NormalizeNullable(request.Search);
        // Page size is bound as a parameter, not formatted into the text.
        var sql = string.Format(CultureInfo.InvariantCulture, Select, dialect.Marker("PageSize", 0));
        var parameters = new List<(string, DbType, object?)> { ("PageSize", DbType.Int32, request.PageSize) };
        // The same search text is bound twice under separate names and marker indexes, one for the
        // name and one for the number cast to text. For example "12" matches a name holding "12"
        // or a number such as 3120.
        if (search is not null)
        {
            sql += " WHERE AccountName LIKE " + dialect.Marker("SearchName", 1)
                + " OR CONVERT(nvarchar(100), AccountNumber) LIKE " + dialect.Marker("SearchNumber", 2);
            parameters.Add(("SearchName", DbType.String, "%" + search + "%"));
            parameters.Add(("SearchNumber", DbType.String, "%" + search + "%"));
        }
        return ReadAsync(sql + " ORDER BY ID;", parameters, cancellationToken);
    }

    public async Task<ExchangeAccountCandidate> ReadByKeyAsync(
        string sourceIdentity, string sourceSchema, string sourceAccountKey, CancellationToken cancellationToken)
    {
        // NumberStyles.None allows digits only: "42" passes, while "-1", " 42" or "4.2" give null
        // without touching the database.
        if (sourceSchema != AccountSourceIdentity.AccountSchema
            || !long.TryParse(sourceAccountKey, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
        {
            return null!;
        }
        var current = await ReadCurrentByIdAsync(id, cancellationToken).ConfigureAwait(false);
        // The stored identity must match the one derived from the current connection, ignoring
        // case, so a key saved from another server or database gives null even if the id exists
        // here.
        return current is not null && current.SourceIdentity.Equals(sourceIdentity, StringComparison.OrdinalIgnoreCase)
            ? current
            : null!;
    }

    private async Task<IReadOnlyList<ExchangeAccountCandidate>> ReadAsync(
        string sql, IReadOnlyList<(string, DbType, object?)> parameters, CancellationToken cancellationToken)
    {
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Identity and display come from the connection, so every row of one call shares them.
        var identity = SourceIdentity(connection);
        var display = connection.DataSource + " / " + connection.Database;
        using var command = Create(connection, dialect, sql, parameters);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<ExchangeAccountCandidate>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The same id fills both the numeric field and its invariant-culture key text.
            var id = Int64(reader, "ID");
            rows.Add(new ExchangeAccountCandidate(
                identity,
                AccountSourceIdentity.AccountSchema,
                id.ToString(CultureInfo.InvariantCulture),
                display,
                id,
                NullableText(reader, "AccountNumber"),
                NullableText(reader, "AccountName")));
        }
        return rows;
    }
}

/// <summary>
/// Used when no Exchange database is configured: every read fails with SOURCE_UNAVAILABLE.
/// </summary>
public sealed class UnavailableExchangeAccountCatalogReader : IExchangeAccountCatalogReader
{
    public Task<ExchangeAccountCandidate> ReadCurrentByIdAsync(long exchangeAccountId, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("SOURCE_UNAVAILABLE");

    public Task<IReadOnlyList<ExchangeAccountCandidate>> SearchAsync(ExchangeAccountSearchRequest request, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("SOURCE_UNAVAILABLE");

    public Task<ExchangeAccountCandidate> ReadByKeyAsync(
        string sourceIdentity, string sourceSchema, string sourceAccountKey, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("SOURCE_UNAVAILABLE");
}
