using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Migration;

/// <summary>
/// Reviewable plan. PlanSha256 is only meaningful after WithComputedHash has run.
/// </summary>
internal sealed record LegacyMigrationPlan(
    int FormatVersion,
    string ToolVersion,
    DateTime CreatedUtc,
    string LegacyDatabaseFingerprint,
    string ProductDatabaseFingerprint,
    string DefaultCountryCallingCode,
    IReadOnlyList<PlannedEntity> Entities,
    IReadOnlyList<MigrationIssue> Issues,
    IReadOnlyDictionary<string, long> DeferredRowCounts,
    string PlanSha256)
{
    /// <summary>
    /// Severity 2 and above blocks the plan. Lower severities are kept in the plan but do not stop
    /// it.
    /// </summary>
    public bool HasBlockingIssues => Issues.Any(x => x.Severity >= 2);

    /// <summary>
    /// Returns a copy. The hash leaves out PlanSha256 and CreatedUtc, so planning the same data
    /// twice gives the same hash.
    /// </summary>
    public LegacyMigrationPlan WithComputedHash() => this with { PlanSha256 = ComputeHash(this) };

    public static string ComputeHash(LegacyMigrationPlan plan)
    {
        // Every collection is sorted ordinally before it is serialized, so input order and culture
        // cannot change the hash.
        var normalized = JsonSerializer.Serialize(new
        {
            plan.FormatVersion,
            plan.ToolVersion,
            plan.LegacyDatabaseFingerprint,
            plan.ProductDatabaseFingerprint,
            plan.DefaultCountryCallingCode,
            Entities = plan.Entities.OrderBy(x => x.EntityType, StringComparer.Ordinal)
                .ThenBy(x => x.LegacyKey, StringComparer.Ordinal)
                .Select(x => new { x.EntityType, x.LegacyKey, x.SourceSha256, Data = x.Data.OrderBy(p => p.Key, StringComparer.Ordinal) }),
            Issues = plan.Issues.OrderBy(x => x.Severity).ThenBy(x => x.EntityType, StringComparer.Ordinal).ThenBy(x => x.LegacyKey, StringComparer.Ordinal).ThenBy(x => x.Code, StringComparer.Ordinal),
            Deferred = plan.DeferredRowCounts.OrderBy(x => x.Key, StringComparer.Ordinal)
        });
        return Hashing.Sha256(normalized);
    }
}

internal static class Hashing
{
    public static string Sha256(string value)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        var builder = new StringBuilder(bytes.Length * 2);
        // Lowercase hex, giving 64 characters for the 32-byte digest.
        foreach (var b in bytes) builder.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>
    /// Fields are joined as type|key|name=value in ordinal key order. A null value is written as
    /// "&lt;null&gt;".
    /// </summary>
    public static string Entity(string entityType, string legacyKey, IReadOnlyDictionary<string, string?> data)
    {
        var builder = new StringBuilder(entityType).Append('|').Append(legacyKey);
        foreach (var item in data.OrderBy(x => x.Key, StringComparer.Ordinal))
            builder.Append('|').Append(item.Key).Append('=').Append(item.Value ?? "<null>");
        return Sha256(builder.ToString());
    }
}
