/*
 * Sets a five-minute lifetime for lifecycle previews and defines the preview record with its
 * expiry, impact and codes.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public static class AccountLifecyclePolicy
{
    public static readonly TimeSpan PreviewLifetime = TimeSpan.FromMinutes(5);
}

public sealed record AccountLifecyclePreview(
    Guid PreviewId,
    DateTime ExpiresUtc,
    AccountChangeImpact Impact,
    string? BlockingCode,
    IReadOnlyList<string> ReviewCodes);
