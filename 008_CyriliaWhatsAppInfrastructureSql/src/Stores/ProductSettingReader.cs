/*
 * Reads text settings by key and parses them as booleans or integers, using the caller's fallback
 * when a value is missing or doesn't parse.
 */
using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Reads dbo.ProductSetting. Booleans accept true/false and 1/0; anything else gives the fallback.
/// </summary>
public sealed class ProductSettingReader(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IProductSettingReader
{
    public async Task<bool> GetBooleanAsync(string key, bool fallback, CancellationToken cancellationToken) =>
        ParseBoolean(await GetStringAsync(key, cancellationToken).ConfigureAwait(false)) ?? fallback;

    /// <summary>
    /// Parses with the invariant culture: " 42 " gives 42, because surrounding spaces and a sign
    /// are allowed, while "4.2" gives fallback.
    /// </summary>
    public async Task<int> GetInt32Async(string key, int fallback, CancellationToken cancellationToken) =>
        int.TryParse(await GetStringAsync(key, cancellationToken).ConfigureAwait(false), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : fallback;

    public async Task<string?> GetStringAsync(string key, CancellationToken cancellationToken) =>
        (string?)await StoreSql.ScalarAsync(connectionFactory, dialect,
            "SELECT SettingValue FROM dbo.ProductSetting WHERE SettingKey = @Key;", cancellationToken,
            ("Key", DbType.String, key)).ConfigureAwait(false);

    /// <summary>
    /// Trims first, and bool.TryParse ignores case, so " TRUE " gives true, while "yes" gives null.
    /// </summary>
    internal static bool? ParseBoolean(string? value) => value?.Trim() switch
    {
        "1" => true,
        "0" => false,
        var text when bool.TryParse(text, out var parsed) => parsed,
        _ => null
    };
}
