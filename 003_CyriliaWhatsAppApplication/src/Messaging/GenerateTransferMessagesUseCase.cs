/*
 * Turns a batch of pending transfer events from the store into outbound queue rows. Each event is
 * mapped to an outgoing or disbursed template and its values are built once. For each destination,
 * the use case renders the text, then adds either a provider-template payload or a rendered
 * document attachment, and inserts a draft under a deterministic key. An event that passes the
 * checks is marked generated after all its destinations have been handled, even if some were
 * blocked. Events held back as Blocked are never marked, so later batches load them again.
 */
using System.Text;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>Idempotently converts committed transfer events into outbound queue rows.</summary>
public sealed class GenerateTransferMessagesUseCase
{
    private readonly ITransferMessageStore store;
    private readonly IDocumentRenderer? renderer;
    /// <summary>
    /// The renderer is optional; without it, no attachment is ever produced.
    /// </summary>
    public GenerateTransferMessagesUseCase(ITransferMessageStore store, IDocumentRenderer? renderer = null)
    { this.store = store; this.renderer = renderer; }
    /// <summary>
    /// Cancellation is checked before each event and passed to every store call, so an event can
    /// stop after some inserts without being marked; the next run derives the same keys for those
    /// rows.
    /// </summary>
    public async Task<GenerateTransferMessagesResult> ExecuteAsync(int batchSize, CancellationToken cancellationToken)
    {
        IReadOnlyList<TransferGenerationContext> contexts = await store.LoadPendingAsync(batchSize, cancellationToken).ConfigureAwait(false);
        // The blocked counter counts both whole events held back by disposition and single
        // destinations refused further down.
        int processed = 0, inserted = 0, duplicates = 0, skipped = 0, blocked = 0;
        foreach (TransferGenerationContext context in contexts)
        {
            cancellationToken.ThrowIfCancellationRequested(); processed++;
            TransferGenerationSnapshot d = context.Snapshot;
            // Only these two event-type strings give a template kind. Any other type yields null,
            // so the event is skipped and marked.
            TransferTemplateKind? kind = d.EventType switch { "TransferOutgoing" => TransferTemplateKind.Outgoing, "TransferDisbursed" => TransferTemplateKind.Disbursed, _ => null };
            // The pattern also binds the notification account id that each draft later needs.
            if (context.Disposition != TransferGenerationDisposition.Generate || kind is null || context.NotificationAccountId is not long accountId)
            {
                // Skipped events are marked so they are not loaded again; blocked ones stay pending.
                if (context.Disposition == TransferGenerationDisposition.Blocked) { blocked++; continue; }
                skipped++;
                await store.MarkEventGeneratedAsync(context.BusinessEventId, cancellationToken).ConfigureAwait(false);
                continue;
            }
            // A missing format setting falls back to Default, which PrepareAttachmentAsync accepts
            // without a renderer.
            MoneyFormatOptions formatOptions = context.FormatOptions ?? MoneyFormatOptions.Default;
            // The counterparty field uses the receiver name for outgoing events and the sender
            // name for disbursed ones. The balance is formatted only when the snapshot has one,
            // and the time becomes invariant HH:mm, such as 14:05.
            TransferTemplateValues values = new(context.CompanyName, d.AccountName ?? string.Empty, d.BusinessDate,
                (kind == TransferTemplateKind.Outgoing ? d.ReceiverName : d.SenderName) ?? string.Empty,
                d.Balance is { } balance ? TemplateFormatter.FormatLegacyBalance(balance, d.CurrencyName ?? string.Empty, formatOptions) : string.Empty,
                d.PublicNumber ?? string.Empty, d.DisplayNumber, d.CurrencyName ?? string.Empty, d.Amount, d.SenderName ?? string.Empty,
                d.ReceiverName ?? string.Empty, d.SourceName ?? string.Empty, d.Notes ?? string.Empty,
                BuildCommissionText(d.Commission, d.CommissionCurrencyName, formatOptions) ?? string.Empty,
                d.EnterTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            foreach (TransferGenerationDestination destination in context.Destinations)
            {
                // An empty address blocks only this destination; the event is still marked at the
                // end and will not be retried for it.
                if (string.IsNullOrWhiteSpace(destination.RecipientAddress)) { blocked++; continue; }
                byte[] key = CreateMessageKey(context.BusinessEventKey, destination.RecipientType, destination.RecipientAddress, destination.MessageTemplateVersionId);
                // The text is rendered even for template bindings, because it may become the
                // template caption.
                string text = TransferTemplateFormatter.Render(kind.Value, destination.TemplateText, values, destination.IncludeBalance, formatOptions: formatOptions);
                // A provider-template binding queues the template, which carries the document and,
                // with text and file, the text as its caption; a content mode it does not fit
                // blocks the destination.
                PreparedTemplateDelivery? template = null;
                if (destination.DeliveryBinding is { Method: DocumentDeliveryMethod.BelritraTemplate } binding)
                {
                    try { TemplateTransferContent.Validate(binding, destination.ContentMode); }
                    catch (TemplateContentModeException) { blocked++; continue; }
                    template = CyriliaTemplatePayloadMapper.Transfer(binding, d, values, destination.IncludeBalance,
                        destination.ContentMode == TransferDeliveryContentMode.TextAndFile ? text : string.Empty);
                }
                // This call is outside any catch, so an ArgumentException from attachment
                // preparation ends the whole batch.
                TransferPreparedAttachment? attachment = template is null
                    ? await PrepareAttachmentAsync(context, destination, formatOptions, cancellationToken).ConfigureAwait(false) : null;
                // A destination whose content mode needs a document is not queued as text alone when
                // no attachment was produced.
                if (template is null && attachment is null && destination.ContentMode != TransferDeliveryContentMode.TextOnly) { blocked++; continue; }
                TransferOutboundMessageDraft draft = new(context.BusinessEventId, accountId, destination.MessageTemplateVersionId, destination.RecipientType,
                    destination.RecipientAddress, template is null ? text : string.Empty, key, destination.ContentMode, destination.RenderFormat,
                    destination.IncludeBalance, template, context.WorkStamp, attachment);
                // A false result from InsertIfNewAsync is counted as a duplicate rather than an
                // insert.
                if (await store.InsertIfNewAsync(draft, cancellationToken).ConfigureAwait(false)) inserted++; else duplicates++;
            }
            await store.MarkEventGeneratedAsync(context.BusinessEventId, cancellationToken).ConfigureAwait(false);
        }
        return new(processed, inserted, duplicates, skipped, blocked);
    }
    /// <summary>
    /// Joins the upper-case hex of the event key, a fixed tag, the numeric recipient type, the
    /// recipient and the template version, then hashes the result with the SHA-256 helper. For
    /// example, key bytes 0A FF, type 1, recipient +123 and version 42 give
    /// 0AFF|TransferMain|1|+123|42. Equal inputs always give the same key.
    /// </summary>
    public static byte[] CreateMessageKey(byte[] businessEventKey, RecipientType recipientType, string recipient, long templateVersionId)
    {
        string material = HexCompat.ToUpperHex(businessEventKey) + "|TransferMain|" + ((byte)recipientType) + "|" + recipient + "|" + templateVersionId;
        return CryptoCompat.Sha256(Encoding.UTF8.GetBytes(material));
    }

    private async Task<TransferPreparedAttachment?> PrepareAttachmentAsync(TransferGenerationContext context, TransferGenerationDestination destination, MoneyFormatOptions formatOptions, CancellationToken cancellationToken)
    {
        // Text-only destinations need no document.
        if (destination.ContentMode == TransferDeliveryContentMode.TextOnly) return null;
        if (renderer is null)
        {
            // Without a renderer, default formatting gives no attachment (the caller then blocks the
            // destination); any other formatting throws.
            if (formatOptions != MoneyFormatOptions.Default) throw new ArgumentException("Configured transfer formatting requires atomic attachment preparation.");
            return null;
        }
        TransferGenerationSnapshot snapshot = context.Snapshot;
        // The document is built from the snapshot with the same balance flag and formatting as the
        // text.
        StructuredDocument document = TransferFinancialDocumentBuilder.Build(snapshot, context.CompanyName, destination.IncludeBalance, formatOptions);
        // The size, font and spacing values are fixed here; only the output format comes from the
        // destination.
        RenderedDocument rendered = await renderer.RenderAsync(document, new(destination.RenderFormat, 1080, 900, "Segoe UI", 38f, 28f, 24f, 54f, 12f, false), cancellationToken).ConfigureAwait(false);
        // The file name is the lower-cased event type and transfer id followed by the rendered
        // extension, for example transfer-transferoutgoing-57.pdf if the extension is .pdf. The
        // attachment keeps a SHA-256 of the rendered bytes.
        TransferPreparedAttachment attachment = new($"transfer-{snapshot.EventType.ToLowerInvariant()}-{snapshot.TransferId}{rendered.FileExtension}", rendered, CryptoCompat.Sha256(rendered.Bytes));
        // Anything Validate throws for a format mismatch propagates out of the batch.
        attachment.Validate(destination.RenderFormat);
        return attachment;
    }

    private static string? BuildCommissionText(decimal commission, string? commissionCurrencyName, MoneyFormatOptions formatOptions)
    {
        // A zero commission yields null, which the caller turns into an empty field.
        if (commission == 0m) return null;
        // The currency name is trimmed, so " USD " becomes the suffix " USD"; a blank name adds
        // nothing.
        string suffix = string.IsNullOrWhiteSpace(commissionCurrencyName) ? string.Empty : " " + commissionCurrencyName.Trim();
        return "وخدمة تحويل: " + MoneyTextFormatter.Format(commission, formatOptions) + suffix;
    }
}

/// <summary>
/// The counters come back in this order: processed, inserted, duplicates, skipped, blocked.
/// </summary>
public sealed record GenerateTransferMessagesResult(int EventsProcessed, int MessagesInserted, int DuplicateMessagesIgnored, int EventsSkipped, int EventsBlocked);
