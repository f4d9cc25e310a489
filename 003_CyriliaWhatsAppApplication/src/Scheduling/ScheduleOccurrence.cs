/*
 * One computed firing, as UTC time, local time and business date.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record ScheduleOccurrence(
    DateTime DueUtc,
    DateTime DueLocal,
    BusinessDate BusinessDate);
