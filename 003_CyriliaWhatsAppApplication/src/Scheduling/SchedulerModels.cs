/*
 * Two records describe scheduled jobs: one holds a job's settings together with its run state and
 * row version, and maps them to a ScheduleDefinition; the other carries the same settings for
 * saving, with an optional job id, operator name and expected row version.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record ScheduledJobRecord(
    long ScheduledJobId,
    string DisplayName,
    ScheduledTaskKind Task,
    ScheduleRecurrenceKind Recurrence,
    TimeOfDay LocalTime,
    string TimeZoneId,
    ScheduledTargetKind TargetKind,
    string TargetReference,
    ScheduledDestinationKind Destination,
    string Caption,
    ScheduleMisfirePolicy MisfirePolicy,
    int MisfireWindowSeconds,
    DateTime? NextRunUtc,
    bool IsEnabled,
    DateTime? LastRunUtc,
    string LastOutcome,
    byte[] RowVersion)
{
    /// <summary>
    /// The seconds become a TimeSpan, so 90 gives 1.5 minutes; display name, run times, last
    /// outcome and row version are dropped.
    /// </summary>
    public ScheduleDefinition ToDefinition() => new(
        ScheduledJobId,
        Task,
        Recurrence,
        LocalTime,
        TimeZoneId,
        TargetKind,
        TargetReference,
        Destination,
        Caption,
        MisfirePolicy,
        TimeSpan.FromSeconds(MisfireWindowSeconds),
        IsEnabled);
}

public sealed record SaveScheduledJobCommand(
    long? ScheduledJobId,
    string DisplayName,
    ScheduledTaskKind Task,
    ScheduleRecurrenceKind Recurrence,
    TimeOfDay LocalTime,
    string TimeZoneId,
    ScheduledTargetKind TargetKind,
    string TargetReference,
    ScheduledDestinationKind Destination,
    string Caption,
    ScheduleMisfirePolicy MisfirePolicy,
    int MisfireWindowSeconds,
    bool IsEnabled,
    string OperatorName,
    byte[]? ExpectedRowVersion);
