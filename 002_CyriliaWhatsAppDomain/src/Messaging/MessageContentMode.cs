/*
 * Byte-backed message content modes numbered 1 to 3; zero names no member.
 */
namespace Cyrilia.WhatsApp.Domain.Messaging
{
    public enum MessageContentMode : byte
    {
        TextOnly = 1,
        ImageOnly = 2,
        Both = 3
    }
}
