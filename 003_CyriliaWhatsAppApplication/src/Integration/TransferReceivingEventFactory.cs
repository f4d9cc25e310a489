/*
 * Turns an outgoing transfer row into a PreparedBusinessEvent with a SHA-256 key from its ids, a
 * versioned JSON snapshot, a SHA-256 fingerprint of that snapshot, and a cursor at the transfer
 * id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain;

namespace Cyrilia.WhatsApp.Application.Integration;

public static class TransferReceivingEventFactory
{
    public static PreparedBusinessEvent Create(TransferReceivingCandidate row)
    {
        Guard.NotNull(row, nameof(row));
        // Only TransferId and AccountId feed the key, so re-reading the same pair gives the same
        // key.
        var keyText = $"TransferOutgoing|TransfersReceiving|{row.TransferId}|{row.AccountId}|OutgoingSide";
        var key = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(keyText));
        var snapshot = JsonSerializer.Serialize(new SnapshotEnvelope(2, row));
        // Any change to the serialized row changes the fingerprint but not the key.
        var fingerprint = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(snapshot));
        return new PreparedBusinessEvent(
            "TransferOutgoing",
            "TransfersReceiving",
            row.SourcePrimaryId,
            key,
            1,
            snapshot,
            fingerprint,
            new SourceCursorPosition(row.TransferId, 0));
    }

    private sealed record SnapshotEnvelope(int Version, TransferReceivingCandidate Transfer);
}
