/*
 * Immutable records holding a message's review state, one change keyed by message id, and the
 * changed and skipped counts from an update.
 */
namespace Cyrilia.WhatsApp.Application.Messages;

/// <summary>
/// The review details default to null, so a snapshot can be built from just the first four values.
/// </summary>
public sealed record MessageAttentionSnapshot(
    bool IsReviewed,
    DateTime StateChangedUtc,
    int AttemptCount,
    long ReviewVersion,
    DateTime? ReviewedUtc = null,
    string? ReviewedBy = null,
    string? Note = null,
    long? ReplacementMessageId = null);

public sealed record MessageAttentionChange(
    long MessageId,
    DateTime StateChangedUtc,
    int AttemptCount,
    long ReviewVersion);

public sealed record MessageAttentionUpdateResult(int Changed, int Skipped);
