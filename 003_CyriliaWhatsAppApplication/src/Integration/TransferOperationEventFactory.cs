/*
 * Turns a transfer candidate row into a prepared business event with an identity hash from four
 * key fields and a content hash of a versioned JSON snapshot.
 */
using System;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Integration;

public static class TransferOperationEventFactory
{
    public static PreparedBusinessEvent Create(TransferOperationCandidate row)
    {
        Guard.NotNull(row, "row");
        // Only these four '|'-joined values feed the identity hash, so rows that match on them
        // share an identity even if other fields differ.
        string idk = $"{row.EventType}|{row.SourceCode}|{row.TransferId}|{row.AccountId}";
        byte[] idh = CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(idk));
        string snapshot = JsonSerializer.Serialize(new SnapshotEnvelope(2, row));
        // Any change in a serialized field, or in the envelope version, yields a different content
        // hash.
        byte[] sh = CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(snapshot));
        return new PreparedBusinessEvent(
            row.EventType, row.SourceCode, row.SourcePrimaryId,
            idh, 1,
            snapshot, sh,
            new SourceCursorPosition(row.TransferId, 0));
    }

    private sealed record SnapshotEnvelope(int Version, TransferOperationCandidate Transfer);
}
