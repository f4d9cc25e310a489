/*
 * Immutable records carrying outbound message rows for a listing, and the page size, cursor and
 * filters used to request them; they hold data only.
 */
using System;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messages;

/// <summary>
/// The init-only properties below join the positional ones in value equality, but they are set by
/// an object initializer or a with expression, not by the constructor.
/// </summary>
public sealed record MessageListItem(
    long Id,
    string? AccountName,
    string Recipient,
    string? Operation,
    OutboundMessageState State,
    DateTime CreatedUtc,
    int AttemptCount,
    long? ResendOfMessageId,
    string? LastErrorCode = null,
    string? CancelReason = null,
    TemplateMessageProgress? TemplateProgress = null,
    MessageAttentionSnapshot? Attention = null)
{
    public string? AccountNumber { get; init; }
    public MessageSessionSnapshot? SessionSnapshot { get; init; }
    public MessageTemplateSnapshot? TemplateSnapshot { get; init; }
}

/// <summary>
/// Unset criteria stay null, except AttentionFilter, which defaults to All.
/// </summary>
public sealed record MessagePageRequest(
    int PageSize,
    long? BeforeMessageId = null,
    OutboundMessageState? State = null,
    string? RecipientContains = null,
    string? OperationContains = null,
    string? AccountContains = null,
    DateTime? CreatedFromUtc = null,
    DateTime? CreatedToUtcExclusive = null,
    MessageAttentionFilter AttentionFilter = MessageAttentionFilter.All);

public sealed record MessageSessionSnapshot(Guid? ProviderSessionId, long? ResolvedDeviceId, string? SenderAddress);
