/*
 * Converts a provider's incoming message into the application's envelope. Sender and group-member
 * phones are normalized to E.164 using an optional default country calling code. The raw addresses
 * are kept alongside the normalized numbers. An explicit phone field takes priority over the
 * address with its suffix removed.
 */
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Domain.Phones;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class ProviderIncomingMapper
{
    public static IncomingMessageEnvelope Map(ProviderIncomingMessage incoming, string? defaultCountryCallingCode)
    {
        Guard.NotNull(incoming, nameof(incoming));
        // The sender is normalized even for group messages, and a failed normalization later
        // becomes a null E164 rather than an error.
        var sender = PhoneNumberNormalizer.Normalize(FirstNonEmpty(incoming.SenderPhone, StripProviderSuffix(incoming.SenderAddress)), defaultCountryCallingCode);
        string? groupMember = null;
        if (incoming.IsGroup)
        {
            var result = PhoneNumberNormalizer.Normalize(FirstNonEmpty(incoming.GroupMemberPhone, StripProviderSuffix(incoming.GroupMemberAddress)), defaultCountryCallingCode);
            // The group member stays null for private chats and also when normalization fails.
            if (result.Success) groupMember = result.E164;
        }
        // The time stays as given when its Kind is Utc. Local and Unspecified values both go
        // through ToUniversalTime, which treats Unspecified as local time. Null content becomes an
        // empty string.
        return new IncomingMessageEnvelope(incoming.ProviderMessageId, incoming.ProviderConversationId, incoming.IsGroup ? IncomingConversationType.Group : IncomingConversationType.Private, incoming.SenderAddress, sender.Success ? sender.E164 : null, incoming.GroupMemberAddress, groupMember, incoming.ReceiverDeviceAddress, incoming.Content ?? string.Empty, incoming.ReplyToProviderMessageId, incoming.ReceivedUtc.Kind == DateTimeKind.Utc ? incoming.ReceivedUtc : incoming.ReceivedUtc.ToUniversalTime(), incoming.ProviderEventId);
    }
    /// <summary>
    /// Given "12345@host", this returns "12345". A value starting with '@' or containing none is
    /// returned unchanged, and a blank value returns null.
    /// </summary>
    private static string? StripProviderSuffix(string? value) { if (string.IsNullOrWhiteSpace(value)) return null; var at = value.IndexOf('@'); return at > 0 ? value[..at] : value; }
    private static string? FirstNonEmpty(string? first, string? second) => string.IsNullOrWhiteSpace(first) ? second : first;
}
