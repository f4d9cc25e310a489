using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.Messages;

/// <summary>Whole inbound queue entry.</summary>
public sealed record IncomingMessageDetails(
    long Id,
    string ProviderMessageId,
    string ProviderEventId,
    string ProviderConversationId,
    IncomingConversationType ConversationType,
    string SenderAddress,
    string SenderNormalizedPhone,
    string? GroupMemberAddress,
    string? GroupMemberNormalizedPhone,
    string ReceiverDeviceAddress,
    string MessageText,
    string? ReplyToProviderMessageId,
    DateTime ReceivedUtc,
    IncomingMessageState State,
    DateTime AvailableUtc,
    int AttemptCount,
    string? LastError,
    DateTime? CompletedUtc,
    DateTime CreatedUtc);
