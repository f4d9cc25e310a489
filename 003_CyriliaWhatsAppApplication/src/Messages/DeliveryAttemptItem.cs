/*
 * Holds one delivery attempt as an immutable positional record, in which completion time, result
 * class, provider reference, error fields and duration are all nullable.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;
using System;

namespace Cyrilia.WhatsApp.Application.Messages;

public sealed record DeliveryAttemptItem(
    long DeliveryAttemptId,
    int AttemptNo,
    DateTime StartedUtc,
    DateTime? CompletedUtc,
    ProviderResultClass? ResultClass,
    string? ProviderReferenceId,
    string? ErrorCode,
    string? ErrorText,
    int? DurationMs);
