/*
 * Reads the enabled published exchange rates from SQL Server and turns each row into a
 * PublishedExchangeRateLine, in display order. Each call opens its own connection through the
 * injected factory and runs one fixed query. The connection, command and reader are disposed when
 * the method returns. No state is kept between calls except the factory.
 */
using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class PublishedExchangeRateStore : IPublishedExchangeRateStore
{
    private readonly ISqlConnectionFactory _connectionFactory;

    public PublishedExchangeRateStore(ISqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<PublishedExchangeRateLine>> LoadEnabledAsync(CancellationToken cancellationToken)
    {
        using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandType = CommandType.Text;
        // Rows with the same DisplayOrder are then sorted by PublishedExchangeRateId, so their
        // order stays stable between calls.
        command.CommandText =
            "SELECT\r\n    PublishedExchangeRateId,\r\n    CurrencyName,\r\n    BuyPrice,\r\n    SellPrice,\r\n    DisplayOrder\r\nFROM dbo.PublishedExchangeRate\r\nWHERE IsEnabled = 1\r\nORDER BY DisplayOrder, PublishedExchangeRateId;";
        var result = new List<PublishedExchangeRateLine>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A NULL buy or sell price becomes null instead of zero, and a NULL currency name
            // becomes an empty string. Invariant culture keeps the conversions free of locale
            // settings.
            result.Add(new PublishedExchangeRateLine(
                Convert.ToInt64(reader["PublishedExchangeRateId"], CultureInfo.InvariantCulture),
                Convert.ToString(reader["CurrencyName"], CultureInfo.InvariantCulture) ?? string.Empty,
                reader["BuyPrice"] is DBNull ? null : Convert.ToDecimal(reader["BuyPrice"], CultureInfo.InvariantCulture),
                reader["SellPrice"] is DBNull ? null : Convert.ToDecimal(reader["SellPrice"], CultureInfo.InvariantCulture),
                Convert.ToInt32(reader["DisplayOrder"], CultureInfo.InvariantCulture)));
        }

        // Returns an empty list when no row is enabled.
        return result;
    }
}
