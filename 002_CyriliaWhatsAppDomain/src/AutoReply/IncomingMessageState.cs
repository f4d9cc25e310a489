/*
 * Byte-backed incoming message states; the zero default is Received.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply
{
    public enum IncomingMessageState : byte
    {
        Received = 0,
        Claimed = 1,
        RequestCreated = 2,
        Ignored = 3,
        Failed = 4
    }
}
