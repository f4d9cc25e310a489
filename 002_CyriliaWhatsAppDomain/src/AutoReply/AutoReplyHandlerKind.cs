/*
 * Byte-backed auto-reply handler kinds; the zero default is BusinessQuery.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply
{
    public enum AutoReplyHandlerKind : byte
    {
        System = 2,
        StaticText = 1,
        BusinessQuery = 0
    }
}
