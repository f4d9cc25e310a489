using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Ports;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeRates;

/// <summary>
/// Reads the accounting system's currency rates (dbo.tblExchangeRates, one row per currency pair
/// and branch). More than MaxRows rows fail with SourceExchangeRateLimitException.
/// </summary>
public sealed class SourceExchangeRateReader(ISqlConnectionFactory factory) : ISourceExchangeRateReader
{
    private const int MaxRows = 1000;

    private const string Sql = """
        SELECT TOP (1001)
            r.ID AS Id,
            r.CurrencyID AS SourceCurrencyId, src.CurrencyName AS SourceCurrencyName,
            r.ToCurrencyID AS TargetCurrencyId, dst.CurrencyName AS TargetCurrencyName,
            r.ExchangePrice AS ExchangePrice, r.BuyPrice AS BuyPrice, r.SellPrice AS SellPrice,
            r.BranchID AS BranchId
        FROM dbo.tblExchangeRates r
        INNER JOIN dbo.tblCurrencies src ON src.ID = r.CurrencyID
        INNER JOIN dbo.tblCurrencies dst ON dst.ID = r.ToCurrencyID
        ORDER BY r.ID ASC;
        """;

    public async Task<IReadOnlyList<SourceExchangeRate>> ReadAsync(CancellationToken cancellationToken)
    {
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = Sql;
        command.CommandTimeout = 30;
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<SourceExchangeRate>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (rows.Count == MaxRows) throw new SourceExchangeRateLimitException();
            // The source has no currency codes or branch names; the import label falls back to
            // the currency name and the branch id.
            rows.Add(new SourceExchangeRate(
                Int64(reader, "Id"),
                Int64(reader, "SourceCurrencyId"),
                Text(reader, "SourceCurrencyName"),
                string.Empty,
                Int64(reader, "TargetCurrencyId"),
                Text(reader, "TargetCurrencyName"),
                string.Empty,
                NullableDecimal(reader, "ExchangePrice"),
                NullableDecimal(reader, "BuyPrice"),
                NullableDecimal(reader, "SellPrice"),
                NullableInt64(reader, "BranchId"),
                null!));
        }
        return rows;
    }
}
