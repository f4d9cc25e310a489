/*
 * Builds a prepared business event from a daily entry row: one hash identifies the row and another
 * hashes its versioned JSON snapshot.
 */
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions.Models;

namespace Cyrilia.WhatsApp.Application.Integration;

public static class DailyEntryEventFactory
{
    public const string EventType = "DailyEntry";

    public static PreparedBusinessEvent Create(DailyEntryCandidate row)
    {
        Guard.NotNull(row);
        // The key joins only identifying ids, so an edited row keeps the same dedupe hash.
        var stableKey = $"{EventType}|{row.SourceCode}|tblEntriesDetails|{row.DetailId}|{row.EntryId}|{row.AccountId}";
        var dedupe = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(stableKey));
        const int producerSchemaVersion = 2;
        // Wrapping the row with the schema version makes the snapshot hash change when either the
        // data or the version changes.
        var snapshot = JsonSerializer.Serialize(new SnapshotEnvelope(producerSchemaVersion, row));
        var hash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(snapshot));
        return new PreparedBusinessEvent(
            EventType,
            row.SourceCode,
            row.SourcePrimaryId,
            dedupe,
            producerSchemaVersion,
            snapshot,
            hash,
            new SourceCursorPosition(row.EntryId, row.DetailId));
    }

    private sealed record SnapshotEnvelope(int Version, DailyEntryCandidate DailyEntry);
}
