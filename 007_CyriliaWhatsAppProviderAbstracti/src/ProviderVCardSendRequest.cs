/*
 * Immutable record holding the fields for sending one contact card, none of them optional.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderVCardSendRequest(
    string DeviceId,
    string Recipient,
    string Name,
    string ContactNumber,
    string WelcomeMessage);
