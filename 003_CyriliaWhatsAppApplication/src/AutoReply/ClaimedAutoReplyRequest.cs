/*
 * Carries one auto-reply request joined with its command's handler settings, parsed arguments,
 * lease data and the addressing of the message that triggered it.
 */
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record ClaimedAutoReplyRequest(
    long AutoReplyRequestId,
    long IncomingMessageId,
    long AutoReplyCommandId,
    string ActionCode,
    AutoReplyHandlerKind HandlerKind,
    string StaticText,
    long? NotificationAccountId,
    string ParsedCommandToken,
    string RawArgumentsText,
    int AttemptCount,
    Guid LeaseToken,
    IncomingConversationType ConversationType,
    string SenderNormalizedPhone,
    string GroupMemberNormalizedPhone,
    string ProviderConversationId,
    string ProviderMessageId,
    string ReceiverDeviceAddress)
{
    /// <summary>
    /// In group conversations the requester is the member who wrote the message; every other
    /// conversation type uses SenderNormalizedPhone.
    /// </summary>
    public string RequesterPhone =>
        ConversationType == IncomingConversationType.Group
            ? GroupMemberNormalizedPhone
            : SenderNormalizedPhone;
}
