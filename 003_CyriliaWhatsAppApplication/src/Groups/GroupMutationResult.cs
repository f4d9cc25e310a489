/*
 * Carries a group mutation outcome; Conflict marks a concurrency failure without an id or row
 * version.
 */
namespace Cyrilia.WhatsApp.Application.Groups;

public sealed record GroupMutationResult(bool Succeeded, bool ConcurrencyConflict, long? EntityId, byte[]? NewRowVersion, string? ErrorCode)
{
    public static GroupMutationResult Conflict() => new(false, true, null, null, "CONCURRENCY_CONFLICT");
}
