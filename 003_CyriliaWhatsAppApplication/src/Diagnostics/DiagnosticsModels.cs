/*
 * Immutable records for a dashboard view: one per-shift snapshot of message counts, success rate
 * and timings, which nests hourly created, sent and failed counts and recent diagnostic events.
 */
using System;
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Application.Diagnostics;

/// <summary>
/// The last four parameters have defaults, so callers may omit them; the two open counts default to
/// null rather than zero.
/// </summary>
public sealed record DashboardSnapshot(
    int ProductSchema,
    long SentInShift,
    long PendingInShift,
    long RetryScheduledInShift,
    long FailedInShift,
    long DeadLetterInShift,
    decimal SuccessRateInShift,
    int AttemptsInShift,
    long Accounts,
    long Groups,
    DateTime ShiftStartUtc,
    DateTime? OldestPendingInShiftUtc,
    IReadOnlyList<HourlyMessageMetric> Hours,
    IReadOnlyList<DiagnosticEventItem> RecentDiagnostics,
    long AwaitingProviderInShift = 0,
    long NeedsAttentionInShift = 0,
    long? OpenFailedInShift = null,
    long? OpenDeadLetterInShift = null);

public sealed record HourlyMessageMetric(
    DateTime HourUtc,
    long Created,
    long Sent,
    long Failed);

/// <summary>
/// Severity is a raw byte.
/// </summary>
public sealed record DiagnosticEventItem(
    long DiagnosticEventId,
    string EventName,
    byte Severity,
    string DetailText,
    DateTime CreatedUtc);
