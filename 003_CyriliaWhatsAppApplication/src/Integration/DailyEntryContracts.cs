/*
 * Turns one daily-entry row into a prepared business event that carries a stable identity hash and
 * a content hash. DailyEntryCandidate holds the row's fields and builds its source code and
 * primary id from them. Create builds an entity key, hashes it with SHA-256, serializes the row
 * inside a version-2 envelope, hashes that JSON, and records the entry and detail ids as the
 * cursor position.
 */
using System;
using System.Text;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record DailyEntryCandidate(
    DailyEntrySourceVariant SourceVariant,
    long EntryId,
    long DetailId,
    long AccountId,
    long EntryAccountId,
    long? DetailedAccountId,
    decimal Amount,
    decimal Balance,
    long CurrencyId,
    string Notes,
    DateTime BusinessDate,
    long RecordId,
    long? SourceDocumentId,
    string DocumentName,
    long DocumentNumber,
    DateTime? EnterTime,
    long? BranchId,
    string CurrencyName,
    string AccountName,
    string AccountNumber,
    string BranchName,
    string UserName,
    string? SourceIdentity = null,
    bool IsPosted = true,
    ExchangeSchemaFlavor? SchemaFlavor = null)
{
    public string SourceCode => SourceVariant.SourceCode();
    /// <summary>
    /// Joins the source code with the entry, detail and account ids, so two rows from one source
    /// share this id only if all three ids match.
    /// </summary>
    public string SourcePrimaryId => $"{SourceCode}:{EntryId}:{DetailId}:{AccountId}";
}

public readonly record struct DailyEntryCursor(long EntryId, long DetailId)
{
    /// <summary>
    /// Both ids are zero.
    /// </summary>
    public static readonly DailyEntryCursor Start = new(0, 0);
}

public sealed record DailyEntrySourceBoundary(string SourceIdentity, long DetailCeiling);

public static class DailyEntryEventFactory
{
    public const string EventType = "DailyEntry";

    public static PreparedBusinessEvent Create(DailyEntryCandidate row)
    {
        Guard.NotNull(row, nameof(row));
        // Detail comes before entry here, unlike in SourcePrimaryId; changing this text or its
        // order changes every entity hash.
        var entityId = $"{EventType}|{row.SourceCode}|tblEntriesDetails|{row.DetailId}|{row.EntryId}|{row.AccountId}";
        var entityIdHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(entityId));
        // This version 2 and the one passed to the event below are separate literals and must
        // change together.
        var envelope = new SnapshotEnvelope(2, row);
        var snapshot = System.Text.Json.JsonSerializer.Serialize(envelope);
        // The hash covers the serialized JSON text, so renaming a property changes the hash even
        // when the data is the same.
        var snapshotHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(snapshot));
        return new PreparedBusinessEvent(
            EventType,
            row.SourceCode,
            row.SourcePrimaryId,
            entityIdHash,
            2,
            snapshot,
            snapshotHash,
            new SourceCursorPosition(row.EntryId, row.DetailId));
    }

    private sealed record SnapshotEnvelope(int Version, DailyEntryCandidate DailyEntry);
}
