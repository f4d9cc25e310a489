/*
 * Defines the records for an outbound message claimed from a queue and its optional attachment,
 * including the lease token, lease expiry and attempt number.
 */
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// RenderFormat and DeliveryKind are raw bytes, and DeliveryKind defaults to 0.
/// </summary>
public sealed record ClaimedOutboundAttachment(long OutboundAttachmentId, string FileName, string ContentType, byte RenderFormat, byte[] Content, byte DeliveryKind = 0, string? MetadataText = null);

/// <summary>
/// When the later parameters are left out, the message routes as "Manual" with a Standard payload,
/// no resolved device and no template.
/// </summary>
public sealed record ClaimedOutboundMessage(long OutboundMessageId, RecipientType RecipientType, string RecipientAddress, string? MessageText, string? PreferredSenderDeviceAddress, string? ReplyToProviderMessageId, Guid LeaseToken, DateTime LeaseExpiresUtc, int AttemptNo, ClaimedOutboundAttachment? Attachment = null, string RoutingOperationCode = "Manual", string? RoutingBranchReference = null, long? ResolvedWhatsAppDeviceId = null, string? ResolvedSenderDeviceAddress = null, string? ResolvedProviderSessionId = null, OutboundPayloadKind PayloadKind = OutboundPayloadKind.Standard, PreparedTemplateDelivery? Template = null, Guid? TemplateRequestKey = null, string? TemplateSessionId = null);
