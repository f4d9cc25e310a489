/*
 * Turns a transfer operation row into a prepared business event. The candidate record carries the
 * row's fields and derives the event type, source code and primary id from them. The factory joins
 * these into an identity string, hashes it into an idempotency key, and serializes the whole row
 * as a versioned JSON snapshot that is hashed as well.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record TransferOperationCandidate(
    TransferSourceOperation Operation,
    long TransferId,
    long AccountId,
    decimal Amount,
    decimal? Balance,
    long CurrencyId,
    string CurrencyName,
    DateTime BusinessDate,
    long? EntryId,
    string? DocumentName,
    string? Notes,
    string? SenderName,
    string? SenderPhone,
    string? ReceiverName,
    string? ReceiverPhone,
    long? SourceId,
    string? SourceName,
    long? TargetId,
    string? TargetName,
    string? PublicNumber,
    long? DisplayNumber,
    DateTime? EnterTime,
    long? BranchId,
    string? BranchName,
    string? AccountName,
    string? AccountNumber,
    string? UserName,
    decimal Commission,
    long? CommissionCurrencyId,
    string? CommissionCurrencyName,
    string? ReferenceExpress)
{
    public string SourceCode => Operation.SourceCode();
    public string EventType => Operation.EventType();
    /// <summary>
    /// Invariant culture keeps the id text free of locale formatting, so the same transfer always
    /// gives the same primary id.
    /// </summary>
    public string SourcePrimaryId => TransferId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string? SourceIdentity { get; init; }
    public string? SourceVariant { get; init; }
}

public static class TransferOperationEventFactory
{
    public static PreparedBusinessEvent Create(TransferOperationCandidate row)
    {
        Guard.NotNull(row, nameof(row));
        var identity = $"{row.EventType}|{row.SourceCode}|{row.TransferId}|{row.AccountId}";
        // SourceIdentity and SourceVariant must both be non-blank to extend the identity. If only
        // one is set, neither is appended, and the source code below falls back to the plain
        // SourceCode under the same test.
        if (!string.IsNullOrWhiteSpace(row.SourceIdentity) && !string.IsNullOrWhiteSpace(row.SourceVariant))
        {
            identity += $"|{row.SourceIdentity}|{row.SourceVariant}";
        }
        var sourceCode = string.IsNullOrWhiteSpace(row.SourceIdentity) || string.IsNullOrWhiteSpace(row.SourceVariant)
            ? row.SourceCode
            : TransferSourceScope.CursorCode(row.SourceCode, row.SourceIdentity, row.SourceVariant);
        // Rows that differ only in fields outside the identity, such as Amount, get the same key.
        var idempotencyKey = CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(identity));
        const int SnapshotVersion = 3;
        // Any change to a serialized field changes the snapshot hash below, while the idempotency
        // key stays the same.
        var snapshotJson = System.Text.Json.JsonSerializer.Serialize(new SnapshotEnvelope(SnapshotVersion, row));
        return new PreparedBusinessEvent(
            row.EventType,
            sourceCode,
            row.SourcePrimaryId,
            idempotencyKey,
            1,
            snapshotJson,
            CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(snapshotJson)),
            new SourceCursorPosition(row.TransferId, 0));
    }

    private sealed record SnapshotEnvelope(int Version, TransferOperationCandidate Transfer);
}
