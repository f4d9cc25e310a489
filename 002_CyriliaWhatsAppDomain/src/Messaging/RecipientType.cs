/*
 * Byte-backed recipient kinds numbered 1 and 2; zero names no member.
 */
namespace Cyrilia.WhatsApp.Domain.Messaging
{
    public enum RecipientType : byte
    {
        PrivatePhone = 1,
        Group = 2
    }
}
