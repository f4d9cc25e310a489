/*
 * Byte-backed auto-reply request states; the zero default is Pending.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply
{
    public enum AutoReplyRequestState : byte
    {
        Pending = 0,
        Claimed = 1,
        Processing = 2,
        Completed = 3,
        RetryScheduled = 4,
        DeadLetter = 5
    }
}
