/*
 * Byte-backed lifecycle states of an auto-reply request, from pending to dead letter.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply;

public enum AutoReplyRequestState : byte
{
    Pending = 0,
    Claimed = 1,
    Processing = 2,
    Completed = 3,
    RetryScheduled = 4,
    DeadLetter = 5
}
