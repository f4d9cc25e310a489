/*
 * Byte-backed manual attachment kinds with the explicit values 0, 1 and 2.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public enum ManualAttachmentKind : byte
{
    File = 0,
    Sticker = 1,
    VCard = 2
}
