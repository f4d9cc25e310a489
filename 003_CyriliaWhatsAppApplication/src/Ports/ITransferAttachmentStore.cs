/*
 * Loads a batch of pending transfer attachment render contexts and records each completion with a
 * bool outcome.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ITransferAttachmentStore
{
    Task<IReadOnlyList<TransferAttachmentRenderContext>> LoadPendingAttachmentsAsync(
        int batchSize,
        CancellationToken cancellationToken);

    Task<bool> CompleteAttachmentAsync(
        TransferAttachmentCompletion completion,
        CancellationToken cancellationToken);
}
