/*
 * Records for provider account use cases: login result, management snapshot, update command and
 * mutation result. Row versions travel in the snapshot and update command, and a mutation result
 * reports success, a concurrency conflict or the new row version.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Provider
{
    public sealed record ProviderLoginUseCaseResult(
        bool Success,
        string? Description,
        long? ProviderAccountId,
        ProviderCustomerInfo? Customer,
        string? FailureCode);

    public sealed record ProviderManagementSnapshot(
        long ProviderAccountId,
        string ProviderCode,
        string BaseUrl,
        string? UserName,
        string? CompanyName,
        bool IsEnabled,
        IReadOnlyList<string> Features,
        bool HasActiveSession,
        string? TokenType,
        string? Scope,
        DateTime? ExpiresUtc,
        DateTime UpdatedUtc,
        DateTime? SessionUpdatedUtc,
        byte[] RowVersion,
        byte[]? SessionRowVersion);

    public sealed record UpdateProviderAccountCommand(long ProviderAccountId, string BaseUrl, bool IsEnabled, byte[] RowVersion);

    public sealed record ProviderMutationResult(bool Succeeded, bool ConcurrencyConflict, byte[]? NewRowVersion)
    {
        /// <summary>
        /// A conflict is reported as not succeeded, with the conflict flag set and no new row
        /// version.
        /// </summary>
        public static ProviderMutationResult Conflict() => new(false, true, null);
    }
}
