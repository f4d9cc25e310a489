/*
 * Byte-backed incoming conversation kind; the zero default is Private.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply
{
    public enum IncomingConversationType : byte
    {
        Private = 0,
        Group = 1
    }
}
