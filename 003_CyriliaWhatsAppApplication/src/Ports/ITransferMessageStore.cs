/*
 * Transfer counterpart of the daily-entry message store: loads a batch of pending generation
 * contexts, inserts a transfer draft with a bool outcome, and marks a business event by id.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ITransferMessageStore
{
    Task<IReadOnlyList<TransferGenerationContext>> LoadPendingAsync(
        int batchSize,
        CancellationToken cancellationToken);

    Task<bool> InsertIfNewAsync(
        TransferOutboundMessageDraft draft,
        CancellationToken cancellationToken);

    Task MarkEventGeneratedAsync(
        long businessEventId,
        CancellationToken cancellationToken);
}
