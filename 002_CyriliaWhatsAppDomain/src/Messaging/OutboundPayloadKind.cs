/*
 * Byte-backed outbound payload kind; the zero default is Standard.
 */
namespace Cyrilia.WhatsApp.Domain.Messaging
{
    public enum OutboundPayloadKind : byte
    {
        Standard = 0,
        Template = 1
    }
}
