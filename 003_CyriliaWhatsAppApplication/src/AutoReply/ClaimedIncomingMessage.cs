/*
 * Holds one incoming message picked up for processing: provider identifiers, sender and
 * group-member addresses, text, receipt time, attempt count and lease token.
 */
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record ClaimedIncomingMessage(
    long IncomingMessageId,
    string ProviderMessageId,
    string? ProviderConversationId,
    IncomingConversationType ConversationType,
    string? SenderAddress,
    string? SenderNormalizedPhone,
    string? GroupMemberAddress,
    string? GroupMemberNormalizedPhone,
    string? ReceiverDeviceAddress,
    string MessageText,
    string? ReplyToProviderMessageId,
    DateTime ReceivedUtc,
    int AttemptCount,
    Guid LeaseToken);
