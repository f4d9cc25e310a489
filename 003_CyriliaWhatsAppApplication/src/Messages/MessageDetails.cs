/*
 * Gathers a message's details and its delivery attempts into one immutable record, with optional
 * cancel reason, template progress and attention data.
 */
using Cyrilia.WhatsApp.Domain.Messaging;
using System;
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Application.Messages;

public sealed record MessageDetails(
    long Id,
    string AccountName,
    string AccountNumber,
    string Recipient,
    string Operation,
    OutboundMessageState State,
    DateTime CreatedUtc,
    DateTime? SentUtc,
    string? MessageText,
    string? SnapshotPayload,
    long? ResendOfMessageId,
    int? TemplateVersionNo,
    IReadOnlyList<DeliveryAttemptItem> Attempts,
    string? CancelReason = null,
    TemplateMessageProgress? TemplateProgress = null,
    MessageAttentionSnapshot? Attention = null)
{
    /// <summary>
    /// This is init-only, so it is set only when the record is built or copied with a with
    /// expression, apart from the positional account fields.
    /// </summary>
    public string? CurrentAccountName { get; init; }

    public string? CurrentAccountNumber { get; init; }

    public MessageSessionSnapshot SessionSnapshot { get; init; }

    public MessageTemplateSnapshot TemplateSnapshot { get; init; }
}
