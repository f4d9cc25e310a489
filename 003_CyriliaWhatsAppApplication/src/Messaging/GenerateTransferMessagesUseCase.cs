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
    public GenerateTransferMessagesUseCase(ITransferMessageStore store, IDocumentRenderer? renderer = null)
    { this.store = store; this.renderer = renderer; }
    /// <summary>
    /// Processed and skipped count events, while inserted, duplicates and blocked count
    /// destinations.
    /// </summary>
    public async Task<GenerateTransferMessagesResult> ExecuteAsync(int batchSize, CancellationToken cancellationToken)
    {
        IReadOnlyList<TransferGenerationContext> contexts = await store.ReadPendingAsync(batchSize, cancellationToken).ConfigureAwait(false);
        int processed = 0, inserted = 0, duplicates = 0, skipped = 0, blocked = 0;
        foreach (TransferGenerationContext context in contexts)
        {
            // Cancellation is checked once per event, so an event's destinations may be partly
            // inserted; a rerun finds those rows again by key.
            cancellationToken.ThrowIfCancellationRequested(); processed++;
            EventTypeMapping? map = EventTypeMappings.Find(context.Snapshot.EventType);
            if (map is null) { skipped++; continue; }
            foreach (TransferGenerationDestination destination in context.Destinations)
            {
                // The key leaves out the rendered text, so changed text under the same template
                // version still matches the existing row.
                byte[] key = CreateMessageKey(context.BusinessEventKey, destination.RecipientType, destination.Address, destination.TemplateVersionId);
                string text;
                try { text = TransferTemplateRenderer.Render(map.Kind, context.Snapshot, context.CompanyName, context.BalanceDisplayName, destination.IncludeBalance, destination.RenderFormat == DocumentRenderFormat.Pdf, context.FormatOptions); }
                catch (InvalidOperationException) { blocked++; continue; }
                TransferGenerationSnapshot d = context.Snapshot;
                // This call is outside the try, so an ArgumentException from attachment
                // preparation ends the whole batch.
                TransferPreparedAttachment? attachment = await PrepareAttachmentAsync(context, destination, context.FormatOptions, cancellationToken).ConfigureAwait(false);
                // Times are formatted in UTC; any state other than the two disbursement states
                // reads as pending.
                MessageGenerationRequest request = new(key, map.Scenario, destination.RecipientType, destination.Address, destination.ConversationRecipient, destination.TemplateCode, destination.TemplateVersionId,
                    new Dictionary<string, object?> { ["ReceiptNumber"] = d.ReceiptNumber, ["TransferId"] = d.TransferId, ["EventType"] = d.EventType, ["EventName"] = map.ArabicEventName, ["TransferState"] = d.TransferState, ["DisbursementState"] = "CASH_DISBURSED".Equals(d.TransferState, StringComparison.OrdinalIgnoreCase) ? "مصروفة" : ("CASH_DISBURSED_REVERSED".Equals(d.TransferState, StringComparison.OrdinalIgnoreCase) ? "مسترجعة" : "في الانتظار"), ["ExecutedAtUtc"] = d.EventTimeUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm"), ["OutgoingCurrency"] = d.OutgoingCurrencyCode, ["OutgoingAmountText"] = TransferDisplayName.ForCurrency(d.OutgoingCurrencyCode), ["DisbursedCurrency"] = d.DisbursedCurrencyCode, ["DisbursedAmountText"] = TransferDisplayName.ForCurrency(d.DisbursedCurrencyCode), ["ProtectedPayeeDisplayName"] = d.ProtectedPayeeDisplayName, ["Amount"] = MoneyTextFormatter.Format(d.Amount, context.FormatOptions), ["Commission"] = MoneyTextFormatter.Format(d.Commission, context.FormatOptions), ["CommissionText"] = BuildCommissionText(d.Commission, d.CommissionCurrencyName, context.FormatOptions), ["DepartmentName"] = d.SourceDepartmentName, ["DepartmentText"] = string.IsNullOrWhiteSpace(d.SourceDepartmentName) ? null : "قسم التحويل: " + d.SourceDepartmentName.Trim(), ["AccountingDayDate"] = d.AccountingDayDate.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd"), ["CompanyName"] = context.CompanyName, ["BalanceDisplayName"] = context.BalanceDisplayName, ["ManualWorkflow"] = destination.TemplateManualOnly ? "true" : "false" },
                    text, TransferGenerationPolicy.FingerprintVersion, TransferGenerationPolicy.Fingerprint(d, destination, text), attachment?.Payload, TransferGenerationPolicy.ReceiptPolicyVersion);
                // An event that needs a document and has its template listed is not queued as text
                // alone when no attachment was produced.
                if (map.HasDocument && attachment is null && context.Templates.Contains(destination.TemplateCode)) { blocked++; continue; }
                if (await store.InsertMessageAsync(request, cancellationToken).ConfigureAwait(false)) inserted++; else duplicates++;
            }
        }
        return new(processed, inserted, duplicates, skipped, blocked);
    }
    public static byte[] CreateMessageKey(byte[] businessEventKey, RecipientType recipientType, string recipient, long templateVersionId)
    {
        // Changing this layout or the fixed scope changes every key, so earlier rows stop matching
        // as duplicates.
        string material = HexCompat.ToUpperHex(businessEventKey) + "|TransferMain|" + ((byte)recipientType) + "|" + recipient + "|" + templateVersionId;
        return CryptoCompat.Sha256(Encoding.UTF8.GetBytes(material));
    }

    private async Task<TransferPreparedAttachment?> PrepareAttachmentAsync(TransferGenerationContext context, TransferGenerationDestination destination, MoneyFormatOptions formatOptions, CancellationToken cancellationToken)
    {
        // TextOnly returns before the renderer check.
        if (destination.ContentMode == TransferDeliveryContentMode.TextOnly) return null;
        if (renderer is null)
        {
            // Without a renderer, only default formatting may continue without an attachment.
            if (formatOptions != MoneyFormatOptions.Default) throw new ArgumentException("Configured transfer formatting requires atomic attachment preparation.");
            return null;
        }
        TransferGenerationSnapshot snapshot = context.Snapshot;
        StructuredDocument document = TransferFinancialDocumentBuilder.Build(snapshot, context.CompanyName, destination.IncludeBalance, formatOptions);
        RenderedDocument rendered = await renderer.RenderAsync(document, new(destination.RenderFormat, 1080, 900, "Segoe UI", 38f, 28f, 24f, 54f, 12f, false), cancellationToken).ConfigureAwait(false);
        // For example, event type ABC, transfer 42 and extension .pdf give transfer-abc-42.pdf.
        TransferPreparedAttachment attachment = new($"transfer-{snapshot.EventType.ToLowerInvariant()}-{snapshot.TransferId}{rendered.FileExtension}", rendered, CryptoCompat.Sha256(rendered.Bytes));
        attachment.Validate(destination.RenderFormat);
        return attachment;
    }

    private static string? BuildCommissionText(decimal commission, string? commissionCurrencyName, MoneyFormatOptions formatOptions)
    {
        // Zero commission yields null, so the commission phrase is left out.
        if (commission == 0m) return null;
        string suffix = string.IsNullOrWhiteSpace(commissionCurrencyName) ? string.Empty : " " + commissionCurrencyName.Trim();
        return "وخدمة تحويل: " + MoneyTextFormatter.Format(commission, formatOptions) + suffix;
    }
}

public sealed record GenerateTransferMessagesResult(int EventsProcessed, int MessagesInserted, int DuplicateMessagesIgnored, int EventsSkipped, int EventsBlocked);
