/*
 * Describes a product license check: its state, whether operational use is allowed, a message, and
 * optional license details and features.
 */
namespace Cyrilia.WhatsApp.Infrastructure.Windows.Security;

public enum ProductLicenseState
{
    Valid,
    DevelopmentIncomplete,
    Missing,
    Invalid,
    NotYetValid,
    Expired
}

public sealed record ProductLicenseSnapshot(
    ProductLicenseState State,
    bool OperationalUseAllowed,
    string Message,
    string? LicenseId,
    string? CustomerId,
    DateTime? ExpiresUtc,
    string? Channel,
    IReadOnlySet<string> Features);
