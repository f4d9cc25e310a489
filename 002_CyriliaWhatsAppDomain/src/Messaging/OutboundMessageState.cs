/*
 * Byte-backed outbound message states numbered 0 to 10; the zero default is Pending.
 */
namespace Cyrilia.WhatsApp.Domain.Messaging
{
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
}
