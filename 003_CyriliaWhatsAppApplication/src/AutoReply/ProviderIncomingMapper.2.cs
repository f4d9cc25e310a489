/*
 * Converts a provider's incoming message into the domain envelope and normalises sender and group
 * member phones to E.164 with a default country calling code. Each phone comes from its explicit
 * phone field or, when that is blank, from the address cut at the first '@'. A phone that fails
 * normalisation becomes null rather than an error.
 */
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Domain.Phones;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class ProviderIncomingMapper
{
    public static IncomingMessageEnvelope Map(ProviderIncomingMessage incoming, string defaultCountryCallingCode)
    {
        Guard.NotNull(incoming, nameof(incoming));

        PhoneNormalizationResult senderPhone = PhoneNumberNormalizer.Normalize(
            FirstNonEmpty(incoming.SenderPhone, StripProviderSuffix(incoming.SenderAddress)),
            defaultCountryCallingCode);

        string? groupMemberPhoneE164 = null;
        // Only group messages get a member phone; direct messages leave it null.
        if (incoming.IsGroup)
        {
            PhoneNormalizationResult memberPhone = PhoneNumberNormalizer.Normalize(
                FirstNonEmpty(incoming.GroupMemberPhone, StripProviderSuffix(incoming.GroupMemberAddress)),
                defaultCountryCallingCode);
            if (memberPhone.Success)
            {
                groupMemberPhoneE164 = memberPhone.E164;
            }
        }

        // Null content becomes an empty string, and a time whose Kind is not Utc is converted with
        // ToUniversalTime.
        return new IncomingMessageEnvelope(
            incoming.ProviderMessageId,
            incoming.ProviderConversationId,
            incoming.IsGroup ? IncomingConversationType.Group : IncomingConversationType.Direct,
            senderAddress: incoming.SenderAddress,
            senderPhoneE164: senderPhone.Success ? senderPhone.E164 : null,
            groupMemberAddress: incoming.GroupMemberAddress,
            groupMemberPhoneE164: groupMemberPhoneE164,
            receiverDeviceAddress: incoming.ReceiverDeviceAddress,
            messageText: incoming.Content ?? string.Empty,
            replyToProviderMessageId: incoming.ReplyToProviderMessageId,
            receivedUtc: incoming.ReceivedUtc.Kind == DateTimeKind.Utc ? incoming.ReceivedUtc : incoming.ReceivedUtc.ToUniversalTime(),
            providerEventId: incoming.ProviderEventId);
    }

    private static string? StripProviderSuffix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        int at = value.IndexOf('@');
        // "123@x" gives "123", while a value with no '@' or starting with '@' is kept whole.
        return at <= 0 ? value : value[..at];
    }

    /// <summary>
    /// A whitespace-only first value counts as empty, so second is returned even when it is null
    /// too.
    /// </summary>
    private static string? FirstNonEmpty(string? first, string? second)
        => string.IsNullOrWhiteSpace(first) ? second : first;
}
