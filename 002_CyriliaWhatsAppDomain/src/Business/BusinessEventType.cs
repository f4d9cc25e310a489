/*
 * Kinds of business event; values start at 1, so a zero default matches no member.
 */
namespace Cyrilia.WhatsApp.Domain.Business;

public enum BusinessEventType
{
    DailyEntry = 1,
    TransferOutgoing = 2,
    TransferDisbursed = 3,
    IncomingTransferToAccount = 4,
    AccountSettledTransfer = 5
}
