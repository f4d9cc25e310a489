
/*
 * Runs one pass of transfer work. Message generation comes first, then attachment rendering, and
 * both use the same batch size and cancellation token. Rendering starts only after generation has
 * finished, and it does not run at all if generation throws. Both results are returned together
 * for the caller to inspect.
 */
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

    public async Task<TransferGenerationPipelineResult> ExecuteAsync(
        int batchSize,
        CancellationToken cancellationToken)
    {
        var generation = await _generator
            .ExecuteAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);

        var media = await _attachmentRenderer
            .ExecuteAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);

        return new TransferGenerationPipelineResult(generation, media);
    }
}

public sealed record TransferGenerationPipelineResult(
    GenerateTransferMessagesResult Generation,
    RenderTransferAttachmentsResult Media)
{
    /// <summary>
    /// Any positive counter counts as progress, including ignored duplicates, skipped events and
    /// attachments that already exist. A pass that only found finished work still reports progress.
    /// Blocked events are kept out of this check and reported on their own below.
    /// </summary>
    public bool MadeProgress =>
        Generation.MessagesInserted > 0 ||
        Generation.DuplicateMessagesIgnored > 0 ||
        Generation.EventsSkipped > 0 ||
        Media.AttachmentsInserted > 0 ||
        Media.AttachmentsAlreadyPresent > 0;

    public bool HasBlockedEvents => Generation.EventsBlocked > 0;
}
