/*
 * Turns a transfer-receiving candidate row into a prepared business event. It UTF-8 encodes and
 * SHA-256 hashes both an identity string and a versioned JSON snapshot, and scopes the cursor to
 * "TransfersReceiving" or to a per-source code from TransferSourceScope.
 */
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record TransferReviewCycle(string ScopeCode, long Floor, long Cursor, long Ceiling, DateTime CoverageStart, byte[] RowVersion);

/// <summary>Canonical event, snapshot version 3.</summary>
public static class TransferReceivingEventFactory
{
    public static PreparedBusinessEvent Create(TransferReceivingCandidate row)
    {
        Guard.NotNull(row, nameof(row));
        // Identity: include source scope only when set.
        string identity = $"TransferOutgoing|TransfersReceiving|{row.TransferId}|{row.AccountId}|OutgoingSide";
        // Both source fields must be non-blank; with only one set, the row keeps the base identity
        // and gets the default cursor code.
        if (!string.IsNullOrWhiteSpace(row.SourceIdentity) && !string.IsNullOrWhiteSpace(row.SourceVariant)) identity += "|" + row.SourceIdentity + "|" + row.SourceVariant;
        // Cursor scope: per source or default singleton
        string cursorCode = string.IsNullOrWhiteSpace(row.SourceIdentity) || string.IsNullOrWhiteSpace(row.SourceVariant) ? "TransfersReceiving" : TransferSourceScope.CursorCode("TransfersReceiving", row.SourceIdentity!, row.SourceVariant!);
        byte[] identityHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(identity));
        string snapshot = JsonSerializer.Serialize(new SnapshotEnvelope(3, row));
        // Because the serialized text is hashed, a change to any serialized candidate property
        // changes the snapshot hash while the identity hash stays the same.
        byte[] snapshotHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(snapshot));
        return new PreparedBusinessEvent("TransferOutgoing", cursorCode, row.SourcePrimaryId, identityHash, 1, snapshot, snapshotHash, new SourceCursorPosition(row.TransferId, 0));
    }

    private sealed record SnapshotEnvelope(int Version, TransferReceivingCandidate Transfer);
}
