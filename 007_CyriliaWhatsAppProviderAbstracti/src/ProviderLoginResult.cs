/*
 * Reports a provider login outcome, where Token, Customer and RawResultCode may each be null.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderLoginResult(
    bool Success,
    string? Description,
    ProviderTokenInfo? Token,
    ProviderCustomerInfo? Customer,
    string? RawResultCode);
