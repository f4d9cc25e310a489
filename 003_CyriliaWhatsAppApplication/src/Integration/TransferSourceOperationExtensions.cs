/*
 * Maps each of three TransferSourceOperation values to two fixed strings: a source code equal to
 * the member name, and an event type label.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public static class TransferSourceOperationExtensions
{
    /// <summary>
    /// Unmatched values, such as an undefined integer cast to the enum, throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string SourceCode(this TransferSourceOperation operation) => operation switch
    {
        TransferSourceOperation.TransfersDelivering => "TransfersDelivering",
        TransferSourceOperation.TransfersIncoming => "TransfersIncoming",
        TransferSourceOperation.TransfersExchangers => "TransfersExchangers",
        _ => throw new ArgumentOutOfRangeException(nameof(operation))
    };

    /// <summary>
    /// Event labels differ from source codes, e.g. TransfersIncoming yields
    /// IncomingTransferToAccount; unmatched values throw likewise.
    /// </summary>
    public static string EventType(this TransferSourceOperation operation) => operation switch
    {
        TransferSourceOperation.TransfersDelivering => "TransferDisbursed",
        TransferSourceOperation.TransfersIncoming => "IncomingTransferToAccount",
        TransferSourceOperation.TransfersExchangers => "AccountSettledTransfer",
        _ => throw new ArgumentOutOfRangeException(nameof(operation))
    };
}
