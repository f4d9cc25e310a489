/*
 * Immutable record grouping outbound sending counts per state, last-hour totals, timestamps and
 * recent attempts into one value.
 */
using System;
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Application.Diagnostics;

/// <summary>
/// The trailing parameters are optional; OpenFailed and OpenDeadLetter default to null rather than
/// zero when omitted.
/// </summary>
public sealed record OutboundSendingMonitoringSnapshot(
    long Pending,
    long Claimed,
    long Preparing,
    long Sending,
    long RetryScheduled,
    long Failed,
    long DeadLetter,
    long ExpiredActiveLeases,
    long SentLastHour,
    long FailedAttemptsLastHour,
    DateTime? OldestReadyUtc,
    DateTime? LastAttemptUtc,
    DateTime DatabaseUtc,
    IReadOnlyList<OutboundSendingAttemptItem> RecentAttempts,
    long AwaitingProvider = 0,
    long NeedsAttention = 0,
    long? OpenFailed = null,
    long? OpenDeadLetter = null);
