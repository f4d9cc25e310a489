/*
 * Processes one batch of outbound messages that are waiting for a transfer attachment. The store
 * supplies up to batchSize contexts. Each snapshot is built into a financial document, rendered at
 * 1080 by 900, hashed, and passed back to the store to complete. The store's boolean reply sorts
 * each message into newly inserted or already present, so a rerun over the same messages is
 * counted instead of failing. Messages are rendered one at a time, in the order the store returns
 * them.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Renders only canonical, frozen transfer snapshots and may write only the
/// controlled attachment bytes/status through its store abstraction. It does
/// not reference provider abstractions, credentials, capabilities or sessions.
/// </summary>
public sealed class RenderTransferAttachmentsUseCase
{
    private readonly ITransferAttachmentStore _store;
    private readonly IDocumentRenderer _renderer;

    public RenderTransferAttachmentsUseCase(ITransferAttachmentStore store, IDocumentRenderer renderer)
    {
        _store = store;
        _renderer = renderer;
    }

    public async Task<RenderTransferAttachmentsResult> ExecuteAsync(
        int batchSize,
        CancellationToken cancellationToken)
    {
        // Valid sizes run from 1 to 500 inclusive. Zero, negatives and larger batches throw before
        // the store is called.
        if (batchSize is < 1 or > 500)
            throw new ArgumentOutOfRangeException(nameof(batchSize));

        var pending = await _store.LoadPendingAttachmentsAsync(batchSize, cancellationToken).ConfigureAwait(false);
        var inserted = 0;
        var alreadyPresent = 0;
        foreach (var context in pending)
        {
            // Cancellation is checked at each message boundary. Attachments completed earlier in
            // the loop stay stored when a later message is cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            var document = TransferFinancialDocumentBuilder.Build(
                context.Snapshot,
                context.CompanyName,
                context.IncludeBalance);
            var rendered = await _renderer.RenderAsync(
                    document,
                    new DocumentRenderOptions(
                        context.RenderFormat,
                        1080,
                        900,
                        "Segoe UI",
                        38f,
                        28f,
                        24f,
                        54f,
                        12f,
                        false),
                    cancellationToken)
                .ConfigureAwait(false);
            var sha = CryptoCompat.Sha256(rendered.Bytes);
            // Lowercasing with the invariant culture keeps names stable across cultures. For
            // example, EventType "Sent", TransferId 42, OutboundMessageId 7 and ".pdf" give
            // transfer-sent-42-7.pdf.
            var fileName = $"transfer-{context.Snapshot.EventType.ToLowerInvariant()}-{context.Snapshot.TransferId}-{context.OutboundMessageId}{rendered.FileExtension}";
            var completion = new TransferAttachmentCompletion(
                context.OutboundMessageId,
                context.DocumentTemplateVersionId,
                fileName,
                rendered,
                sha);
            // A false reply from the store is counted as an attachment that was already present
            // rather than as an error.
            if (await _store.CompleteAttachmentAsync(completion, cancellationToken).ConfigureAwait(false))
                inserted++;
            else alreadyPresent++;
        }

        // Each message increments exactly one counter. When the loop finishes, inserted plus
        // alreadyPresent therefore equals the pending count.
        return new(pending.Count, inserted, alreadyPresent);
    }
}
