/*
 * Immutable records carry scheduler data: a resolved recipient target becomes one outbound draft,
 * which keeps the target's account id, recipient and work stamp and adds message text, operation
 * code, and an optional attachment or template.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>
/// Optional members default to null, so callers name only the ones they set.
/// </summary>
public sealed record ScheduledOutboundDraft(
    long? NotificationAccountId,
    RecipientType RecipientType,
    string RecipientAddress,
    string MessageText,
    string OperationCode,
    string? RoutingBranchReference = null,
    ScheduledOutboundAttachment? Attachment = null,
    PreparedTemplateDelivery? Template = null,
    AccountWorkStamp? WorkStamp = null);

public sealed record ScheduledTaskTarget(
    long? NotificationAccountId,
    long? ExchangeAccountId,
    string? AccountName,
    string? AccountNumber,
    RecipientType RecipientType,
    string RecipientAddress,
    AccountWorkStamp? WorkStamp = null);
