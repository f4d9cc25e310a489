/*
 * Records that carry a prepared outbound transfer message: recipient, text, idempotency key and
 * content modes, plus an optional template, account stamp and attachment. The attachment record
 * checks itself against a requested render format and throws ArgumentException when its bytes,
 * hash or file metadata disagree. The last record holds the values a transfer message is filled
 * from.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record TransferOutboundMessageDraft(
    long BusinessEventId,
    long NotificationAccountId,
    long MessageTemplateVersionId,
    RecipientType RecipientType,
    string RecipientAddress,
    string MessageText,
    byte[] OutgoingIdempotencyKey,
    TransferDeliveryContentMode ContentMode,
    RenderOutputFormat RenderFormat,
    bool IncludeBalance,
    PreparedTemplateDelivery? Template = null,
    AccountWorkStamp? WorkStamp = null,
    TransferPreparedAttachment? Attachment = null);

public sealed record TransferPreparedAttachment(
    string FileName,
    RenderedDocument Document,
    byte[] ContentHash)
{
    /// <summary>
    /// 10 MiB, which is 10,485,760 bytes; document bytes must be from 1 to this, inclusive.
    /// </summary>
    public const int MaximumBytes = 10 * 1024 * 1024;

    public void Validate(RenderOutputFormat requestedFormat)
    {
        // The stored 32-byte hash must equal a fresh SHA-256 of the bytes, so any change to the
        // bytes fails here.
        if (
            Document.Format != requestedFormat ||
            Document.Bytes.Length is <= 0 or > MaximumBytes ||
            ContentHash.Length is not 32 ||
            !ContentHash.AsSpan().SequenceEqual(CryptoCompat.Sha256(Document.Bytes)))
        {
            throw new ArgumentException("Invalid prepared transfer attachment content.");
        }

        // Only PNG and PDF can pass; any other format gives false and ends in the metadata
        // exception.
        var extensionMatches = Document.Format switch
        {
            RenderOutputFormat.Png => Document.ContentType == "image/png" && Document.FileExtension == ".png",
            RenderOutputFormat.Pdf => Document.ContentType == "application/pdf" && Document.FileExtension == ".pdf",
            _ => false
        };
        // The name must end with the extension, compared ordinally, so "report.PDF" fails against
        // ".pdf".
        if (
            !extensionMatches ||
            string.IsNullOrWhiteSpace(FileName) ||
            FileName.Length > 250 ||
            FileName.Any(character => char.IsControl(character) || character is '/' or '\\') ||
            !FileName.EndsWith(Document.FileExtension, StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid prepared transfer attachment metadata.");
        }
    }
}

public sealed record TransferTemplateValues(
    string CompanyName,
    string AccountName,
    DateTime BusinessDate,
    string PartyName,
    string BalanceText,
    string PublicOrReferenceNumber,
    long? DisplayNumber,
    string CurrencyName,
    decimal Amount,
    string SenderName,
    string ReceiverName,
    string SourceName,
    string Notes,
    string TransferServiceText,
    string EnterTimeText);
