using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

/// <summary>Provider-neutral incoming WhatsApp message envelope.</summary>
public sealed record IncomingMessageEnvelope(
    string ProviderMessageId,
    string ProviderConversationId,
    IncomingConversationType ConversationType,
    string SenderAddress,
    string? SenderNormalizedPhone,
    string? GroupMemberAddress,
    string? GroupMemberNormalizedPhone,
    string ReceiverDeviceAddress,
    string? MessageText,
    string? ReplyToProviderMessageId,
    DateTime ReceivedUtc,
    string? ProviderEventId = null);

/// <summary>Result of idempotent incoming-message persistence.</summary>
public sealed record IncomingPersistResult(long IncomingMessageId, bool Inserted);
