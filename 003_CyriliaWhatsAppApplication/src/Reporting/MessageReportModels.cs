/*
 * Immutable records that carry a message report: the query window and filters, plus result shapes
 * for per-period state counts, named breakdowns, error code tallies, single message rows and
 * overall totals.
 */
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Reporting;

/// <summary>
/// One row per time bucket, keyed by the bucket start in UTC, with a count for each message state.
/// </summary>
public sealed record MessageReportPeriodMetric(
    DateTime PeriodUtc,
    long Created,
    long Sent,
    long Pending,
    long RetryScheduled,
    long Failed,
    long DeadLetter);

public sealed record MessageReportBreakdownItem(
    string Name,
    long Total,
    long Sent,
    long Failed,
    long DeadLetter);

/// <summary>
/// How many times one error code was counted.
/// </summary>
public sealed record MessageReportErrorItem(
    string ErrorCode,
    long Occurrences);

public sealed record MessageReportMessageItem(
    long MessageId,
    DateTime CreatedUtc,
    DateTime? SentUtc,
    DateTime StateChangedUtc,
    DateTime EventUtc,
    string AccountName,
    string RecipientMasked,
    string Operation,
    OutboundMessageState State,
    int AttemptCount,
    string LastErrorCode);

/// <summary>
/// The end is exclusive.
/// </summary>
public sealed record MessageReportRequest(
    DateTime FromUtc,
    DateTime ToUtcExclusive,
    string? Search,
    OutboundMessageState? State,
    int MaximumRows);

/// <summary>
/// The last five counts are optional and default to zero when a caller passes only the first eight
/// values.
/// </summary>
public sealed record MessageReportSummary(
    long Pending,
    long Active,
    long Sent,
    long Failed,
    long DeadLetter,
    long Attempts,
    long UniqueRecipients,
    long Accounts,
    long Created = 0,
    long RetryScheduled = 0,
    long Cancelled = 0,
    long AwaitingProvider = 0,
    long NeedsAttention = 0);
