/*
 * Business event kinds numbered 1 to 5; zero names no member.
 */
namespace Cyrilia.WhatsApp.Domain.Business
{
    public enum BusinessEventType
    {
        DailyEntry = 1,
        TransferOutgoing,
        TransferDisbursed,
        IncomingTransferToAccount,
        AccountSettledTransfer
    }
}
