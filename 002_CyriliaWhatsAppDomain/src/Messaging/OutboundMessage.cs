/*
 * Byte-backed enums for outbound messages: recipient kind, which content parts to send, delivery
 * lifecycle state, and standard or template payload.
 */
namespace Cyrilia.WhatsApp.Domain.Messaging;

/// <summary>
/// Values start at 1 here and in MessageContentMode, so a zero default names no member.
/// </summary>
public enum RecipientType : byte
{
    PrivatePhone = 1,
    Group = 2
}

public enum MessageContentMode : byte
{
    TextOnly = 1,
    ImageOnly = 2,
    Both = 3
}

public enum OutboundMessageState : byte
{
    Pending = 0,
    Claimed = 1,
    Preparing = 2,
    Sending = 3,
    Sent = 4,
    RetryScheduled = 5,
    Failed = 6,
    DeadLetter = 7,
    Cancelled = 8,
    AwaitingProvider = 9,
    NeedsAttention = 10
}

public enum OutboundPayloadKind : byte
{
    Standard = 0,
    Template = 1
}
