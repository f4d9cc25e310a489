/*
 * Immutable diagnostic record for one delivery attempt on an outbound message, shown together with
 * that message's state.
 */
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Diagnostics;

/// <summary>
/// Completion time, result, error code and duration are nullable, so a row may lack an outcome.
/// </summary>
public sealed record OutboundSendingAttemptItem(
    long DeliveryAttemptId,
    long OutboundMessageId,
    int AttemptNo,
    string Operation,
    OutboundMessageState MessageState,
    DateTime StartedUtc,
    DateTime? CompletedUtc,
    ProviderResultClass? ResultClass,
    string? ErrorCode,
    int? DurationMs);
