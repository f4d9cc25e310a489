/*
 * Byte-backed group auto-reply policy; the zero default is Disabled.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply
{
    public enum GroupAutoReplyPolicy : byte
    {
        Disabled = 0,
        AllMembers = 1,
        SelectedMembers = 2
    }
}
