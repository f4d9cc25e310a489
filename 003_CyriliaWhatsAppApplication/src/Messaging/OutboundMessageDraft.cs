/*
 * Immutable record of the ids, recipient, text and idempotency key bytes for one outbound message;
 * the template and attachment default to null.
 */
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record OutboundMessageDraft(
    long BusinessEventId,
    long NotificationAccountId,
    long MessageTemplateVersionId,
    RecipientType RecipientType,
    string RecipientAddress,
    string MessageText,
    byte[] OutgoingIdempotencyKey,
    PreparedTemplateDelivery? PreparedTemplate = null,
    DailyEntryRenderedAttachment? Attachment = null);
