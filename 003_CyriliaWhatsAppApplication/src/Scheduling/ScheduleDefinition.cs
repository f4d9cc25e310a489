/*
 * Holds a scheduled job's settings: task, recurrence, local time and zone, target, destination,
 * caption, misfire handling and enabled flag.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record ScheduleDefinition(
    long ScheduledJobId,
    ScheduledTaskKind Task,
    ScheduleRecurrenceKind Recurrence,
    TimeOfDay LocalTime,
    string TimeZoneId,
    ScheduledTargetKind TargetKind,
    string TargetReference,
    ScheduledDestinationKind Destination,
    string? Caption,
    ScheduleMisfirePolicy MisfirePolicy,
    TimeSpan MisfireWindow,
    bool IsEnabled);
