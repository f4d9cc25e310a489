/*
 * Records for the delete command and for account mutation results, with factory methods that fix
 * the flag combinations for common outcomes.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record DeleteNotificationAccountCommand(long NotificationAccountId, byte[] RowVersion, string OperatorName);
public sealed record AccountMutationResult(bool Succeeded, bool ConcurrencyConflict, byte[]? NewRowVersion, string? ErrorCode, long? EntityId = null)
{
    /// <summary>
    /// Of these factories, only Conflict sets ConcurrencyConflict, and only Created returns a row
    /// version and an entity id.
    /// </summary>
    public static AccountMutationResult Conflict() => new(false, true, null, "CONCURRENCY_CONFLICT");
    public static AccountMutationResult Reject(string error) => new(false, false, null, error);
    public static AccountMutationResult Created(long id, byte[] rowVersion) => new(true, false, rowVersion, null, id);
}
