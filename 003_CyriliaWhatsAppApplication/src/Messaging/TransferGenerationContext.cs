/*
 * These records carry what is needed to generate transfer messages for one business event. That
 * includes its identifiers, disposition and reason, the snapshot used for document content, the
 * company name, and the destinations to address.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record TransferGenerationContext(
    long BusinessEventId,
    byte[] BusinessEventKey,
    TransferGenerationDisposition Disposition,
    string Reason,
    long? NotificationAccountId,
    TransferGenerationSnapshot Snapshot,
    IReadOnlyList<TransferGenerationDestination> Destinations,
    string CompanyName,
    AccountWorkStamp? WorkStamp = null,
    MoneyFormatOptions? FormatOptions = null);

/// <summary>
/// Each destination pairs a template version and its text with one recipient. It also sets whether
/// the balance is included and which content mode and render format apply.
/// </summary>
public sealed record TransferGenerationDestination(
    long MessageTemplateVersionId,
    string TemplateText,
    RecipientType RecipientType,
    string? RecipientAddress,
    bool IncludeBalance,
    TransferDeliveryContentMode ContentMode,
    RenderOutputFormat RenderFormat,
    TemplateDeliveryBinding? DeliveryBinding = null);
