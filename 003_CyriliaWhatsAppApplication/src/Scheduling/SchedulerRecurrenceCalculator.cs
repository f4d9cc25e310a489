/*
 * Works out when a schedule next fires and whether a late firing may still run. NextOccurrence
 * walks local dates in the schedule's time zone, tests each against the recurrence with Matches,
 * and returns the due time in both UTC and local form. IsMisfireRunnable checks a due time against
 * the schedule's misfire policy, and EnsureUtc normalizes the inputs of both.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public static class SchedulerRecurrenceCalculator
{
    /// <summary>
    /// The result is strictly later than afterUtc, so passing in the last due time gives the next
    /// one; for example, Daily at 09:00 with afterUtc at Monday 09:00 local gives Tuesday 09:00.
    /// </summary>
    public static ScheduleOccurrence NextOccurrence(
        ScheduleDefinition schedule,
        DateTime afterUtc)
    {
        Guard.NotNull(schedule, nameof(schedule));

        // An unknown TimeZoneId makes this lookup throw.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId);
        var localAfter = TimeZoneInfo.ConvertTimeFromUtc(EnsureUtc(afterUtc), timeZone);
        // The search starts on the local date of afterUtc, so today's slot is used if its time is
        // still ahead.
        var candidateDate = BusinessDate.FromDateTime(localAfter);
        const int maximumSearchDays = 400;

        for (var offset = 0; offset < maximumSearchDays; offset++)
        {
            if (Matches(schedule.Recurrence, candidateDate))
            {
                var localDue = candidateDate.ToDateTime(schedule.LocalTime, DateTimeKind.Unspecified);
                if (localDue > localAfter)
                {
                    // A local time inside a spring-forward gap is taken at the offset in force
                    // before the gap, so it runs that many minutes after the clocks move forward.
                    var dueUtc = timeZone.IsInvalidTime(localDue)
                        ? DateTime.SpecifyKind(localDue - timeZone.GetUtcOffset(localDue), DateTimeKind.Utc)
                        : TimeZoneInfo.ConvertTimeToUtc(localDue, timeZone);
                    return new ScheduleOccurrence(dueUtc, localDue, candidateDate);
                }
            }

            candidateDate = candidateDate.AddDays(1);
        }

        // This is reached only if no matching date with a later time falls within the 400-day
        // search.
        throw new InvalidOperationException(
            "Unable to resolve the next scheduler occurrence within the supported search window.");
    }

    /// <summary>
    /// A due time at or after now is always runnable. A past one runs only under
    /// RunImmediatelyWithinWindow, with an inclusive window: due at 10:00 with a 15-minute window
    /// runs at 10:15 but not at 10:16.
    /// </summary>
    public static bool IsMisfireRunnable(
        ScheduleDefinition schedule,
        DateTime dueUtc,
        DateTime nowUtc)
    {
        var due = EnsureUtc(dueUtc);
        var now = EnsureUtc(nowUtc);
        if (now <= due)
        {
            return true;
        }

        return schedule.MisfirePolicy switch
        {
            ScheduleMisfirePolicy.Skip => false,
            ScheduleMisfirePolicy.RunImmediatelyWithinWindow => now - due <= schedule.MisfireWindow,
            _ => false
        };
    }

    /// <summary>
    /// MonthEnd uses DaysInMonth, so in leap years February ends on the 29th; an unlisted kind
    /// throws.
    /// </summary>
    private static bool Matches(ScheduleRecurrenceKind recurrence, BusinessDate date)
    {
        return recurrence switch
        {
            ScheduleRecurrenceKind.Daily => true,
            ScheduleRecurrenceKind.Saturday => date.DayOfWeek == DayOfWeek.Saturday,
            ScheduleRecurrenceKind.Sunday => date.DayOfWeek == DayOfWeek.Sunday,
            ScheduleRecurrenceKind.Monday => date.DayOfWeek == DayOfWeek.Monday,
            ScheduleRecurrenceKind.Tuesday => date.DayOfWeek == DayOfWeek.Tuesday,
            ScheduleRecurrenceKind.Wednesday => date.DayOfWeek == DayOfWeek.Wednesday,
            ScheduleRecurrenceKind.Thursday => date.DayOfWeek == DayOfWeek.Thursday,
            ScheduleRecurrenceKind.Friday => date.DayOfWeek == DayOfWeek.Friday,
            ScheduleRecurrenceKind.MonthStart => date.Day == 1,
            ScheduleRecurrenceKind.MonthEnd => date.Day == DateTime.DaysInMonth(date.Year, date.Month),
            _ => throw new ArgumentOutOfRangeException(nameof(recurrence))
        };
    }

    /// <summary>
    /// Unspecified values are treated as already UTC, while Local values are converted.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
