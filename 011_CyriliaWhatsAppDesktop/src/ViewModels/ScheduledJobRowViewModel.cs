/*
 * Turns a stored scheduled job record, plus an optional latest execution summary, into display
 * strings for one row of a scheduler list. The next run is shown both in the job's own time zone
 * and in UTC. Status text comes from the latest execution's state when there is one, and otherwise
 * from the outcome string stored on the job record.
 */
using Cyrilia.WhatsApp.Application.Scheduling;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class ScheduledJobRowViewModel
{
    public ScheduledExecutionSummary? LatestExecution { get; }

    public ScheduledJobRowViewModel(
        ScheduledJobRecord source,
        ScheduledExecutionSummary? latestExecution = null)
    {
        LatestExecution = latestExecution;
        Source = source;
    }
    public ScheduledJobRecord Source { get; }
    public long Id => Source.ScheduledJobId;
    public string Name => Source.DisplayName;
    public string Task => SchedulerLabels.Describe(Source.Task);
    public string Recurrence => SchedulerLabels.Describe(Source.Recurrence);
    /// <summary>
    /// Trim drops the trailing space when the target reference is null or empty.
    /// </summary>
    public string Target => $"{SchedulerLabels.Describe(Source.TargetKind)} {Source.TargetReference}".Trim();
    /// <summary>
    /// The job's TimeZoneId must be a system zone ID, or the lookup throws.
    /// </summary>
    public string NextLocal => Source.NextRunUtc is DateTime next
        ? TimeZoneInfo.ConvertTimeFromUtc(
            next,
            TimeZoneInfo.FindSystemTimeZoneById(Source.TimeZoneId))
            .ToString("yyyy-MM-dd HH:mm:ss")
        : "—";
    public string NextUtc => Source.NextRunUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") ?? "—";
    public bool Enabled => Source.IsEnabled;
    /// <summary>
    /// False while the latest execution is still pending, running or waiting for a retry.
    /// </summary>
    public bool CanRequestRun => LatestExecution?.State is not (ScheduledExecutionState.Pending or ScheduledExecutionState.Claimed
        or ScheduledExecutionState.Processing or ScheduledExecutionState.RetryScheduled);
    /// <summary>
    /// Uses completion time, then start time, then due time, and converts it to this machine's
    /// local zone rather than the job's zone.
    /// </summary>
    public string LastExecutionLocal => LatestExecution is null
        ? "—"
        : (LatestExecution.CompletedUtc ?? LatestExecution.StartedUtc ?? LatestExecution.DueUtc)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// A null execution or an unlisted state falls through to the record's stored outcome.
    /// </summary>
    public string Outcome => LatestExecution?.State switch
    {
        ScheduledExecutionState.Pending => "بانتظار التنفيذ",
        ScheduledExecutionState.Claimed => "قيد التنفيذ",
        ScheduledExecutionState.Processing => "قيد التنفيذ",
        ScheduledExecutionState.Completed => $"اكتمل — {LatestExecution.OutboundCount} رسالة",
        ScheduledExecutionState.RetryScheduled => "إعادة محاولة — " + (LatestExecution.ErrorCode ?? "خطأ مؤقت"),
        ScheduledExecutionState.DeadLetter => "فشل نهائي — " + (LatestExecution.ErrorCode ?? "خطأ"),
        ScheduledExecutionState.Skipped => "تم تجاوز الموعد دون تنفيذ",
        _ => FriendlyStoredOutcome(Source.LastOutcome)
    };

    /// <summary>
    /// Matching is case-insensitive, so "completed:12" gives the completed text with 12 as the
    /// message count; unrecognised values are shown unchanged.
    /// </summary>
    private static string FriendlyStoredOutcome(string? value)
    {
        if (value is null || string.IsNullOrWhiteSpace(value))
            return "لم تُنفذ بعد";
        if (value.StartsWith("Completed:", StringComparison.OrdinalIgnoreCase))
            return "اكتمل — " + value["Completed:".Length..] + " رسالة";
        if (value.Equals("RetryScheduled", StringComparison.OrdinalIgnoreCase))
            return "بانتظار إعادة المحاولة";
        if (value.Equals("DeadLetter", StringComparison.OrdinalIgnoreCase))
            return "فشل نهائي";
        if (value.StartsWith("Skipped:", StringComparison.OrdinalIgnoreCase))
            return "تم تجاوز الموعد دون تنفيذ";
        return value;
    }
}
