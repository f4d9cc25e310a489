/*
 * Loads a batch of pending transfer attachments, builds and renders a financial document for each,
 * and hands the bytes, hash and file name back to the store. Items are processed one at a time in
 * the order loaded, with cancellation checked before each. Each completion result from the store
 * is counted either as a new insert or as already present, and those totals are returned with the
 * number of candidates.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed class RenderTransferAttachmentsUseCase
{
    private readonly ITransferAttachmentStore Store;
    private readonly IDocumentRenderer Renderer;

    public RenderTransferAttachmentsUseCase(ITransferAttachmentStore store, IDocumentRenderer renderer)
    {
        Store = store;
        Renderer = renderer;
    }

    public async Task<RenderTransferAttachmentsResult> ExecuteAsync(int batchSize, CancellationToken cancellationToken)
    {
        // Batch size must be from 1 to 500 inclusive.
        if (batchSize is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(batchSize));
        var pending = await Store.LoadPendingAttachmentsAsync(batchSize, cancellationToken).ConfigureAwait(false);
        int inserted = 0, alreadyPresent = 0;
        foreach (var item in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = TransferFinancialDocumentBuilder.Build(item.Snapshot, item.CompanyName, item.IncludeBalance, null);
            var rendered = await Renderer.RenderAsync(document, new DocumentRenderOptions(item.RenderFormat, 1080, 900, "Segoe UI", 38, 28, 24, 54, 12, false), cancellationToken).ConfigureAwait(false);
            var hash = CryptoCompat.Sha256(rendered.Bytes);
            // For example, event type "Posted", transfer 42, message 7 and extension ".pdf" give
            // "transfer-posted-42-7.pdf".
            var fileName = $"transfer-{item.Snapshot.EventType.ToLowerInvariant()}-{item.Snapshot.TransferId}-{item.OutboundMessageId}{rendered.FileExtension}";
            var result = await Store.CompleteAttachmentAsync(new TransferAttachmentCompletion(item.OutboundMessageId, item.DocumentTemplateVersionId, fileName, rendered, hash), cancellationToken).ConfigureAwait(false);
            // A false result from the store is counted as already present, not as a failure.
            if (result) inserted++; else alreadyPresent++;
        }
        // Candidates is the number loaded, so it equals inserted plus already present when the
        // loop finishes.
        return new(pending.Count, inserted, alreadyPresent);
    }
}

public sealed record RenderTransferAttachmentsResult(int Candidates, int AttachmentsInserted, int AttachmentsAlreadyPresent);
