/*
 * Holds immutable data about a legacy database and a migration plan: table snapshots of rows,
 * migration issues and planned entities. LegacyRow's readers parse the trimmed invariant-culture
 * text from Text, so a missing or null column yields null.
 */
using System.Globalization;

namespace Cyrilia.WhatsApp.Migration;

internal sealed record LegacyTableSnapshot(string Table, IReadOnlyList<LegacyRow> Rows, bool Exists);

internal sealed record LegacyRow(string Table, IReadOnlyDictionary<string, object?> Values)
{
    /// <summary>
    /// DBNull and null both count as absent, so database nulls read as null rather than empty text.
    /// </summary>
    public string? Text(string name) => Values.TryGetValue(name, out var v) && v is not null and not DBNull ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() : null;

    public long? Int64(string name) => long.TryParse(Text(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public bool? Boolean(string name)
    {
        var raw = Text(name);
        // "True" or "false" parses first. Otherwise any integer counts, with nonzero as true, so
        // "2" gives true and "yes" gives null.
        return bool.TryParse(raw, out var b) ? b : long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number != 0 : null;
    }

    /// <summary>
    /// A string value or an empty array gives false.
    /// </summary>
    public bool HasBinary(string name) => Values.TryGetValue(name, out var v) && v is byte[] b && b.Length > 0;
}

internal sealed record LegacySnapshot(string LegacyDatabaseFingerprint, IReadOnlyDictionary<string, LegacyTableSnapshot> Tables, IReadOnlyDictionary<string, long> DeferredRowCounts);

internal sealed record MigrationIssue(byte Severity, string EntityType, string LegacyKey, string Code, string Message);

internal sealed record PlannedEntity(string EntityType, string LegacyKey, string SourceSha256, IReadOnlyDictionary<string, string?> Data);
