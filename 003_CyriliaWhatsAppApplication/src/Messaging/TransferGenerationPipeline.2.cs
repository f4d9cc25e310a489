/*
 * Runs two batch steps in order: it generates transfer messages, then renders transfer
 * attachments, and returns both results together. Both steps get the same batch size and
 * cancellation token.
 */
using System;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed class TransferGenerationPipeline
{
    private readonly GenerateTransferMessagesUseCase _generator;
    private readonly RenderTransferAttachmentsUseCase _attachmentRenderer;

    public TransferGenerationPipeline(
        GenerateTransferMessagesUseCase generator,
        RenderTransferAttachmentsUseCase attachmentRenderer)
    {
        _generator = generator;
        _attachmentRenderer = attachmentRenderer;
    }

    public async System.Threading.Tasks.Task<TransferGenerationPipelineResult> ExecuteAsync(
        int batchSize,
        System.Threading.CancellationToken cancellationToken)
    {
        GenerateTransferMessagesResult generation = await _generator
            .ExecuteAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);

        // Rendering starts only after generation has finished. If generation throws, this step
        // never runs.
        RenderTransferAttachmentsResult attachments = await _attachmentRenderer
            .ExecuteAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);

        return new TransferGenerationPipelineResult(generation, attachments);
    }
}
