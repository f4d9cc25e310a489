/*
 * Defines the byte-backed value sets that describe a scheduled job: what it produces, whom it
 * targets, where it is delivered, when it recurs, how a missed run is handled, and the lifecycle
 * state of one execution.
 */
namespace Cyrilia.WhatsApp.Application.Scheduling;

public enum ScheduledTaskKind : byte
{
    BalanceConfirmation = 1,
    PaymentRequest = 2,
    DetailedEndOfDayStatement = 3,
    DailyDocumentsPdf = 4,
    DetailedStatement = 5,
    DetailedMovedAccounts = 6,
    SummaryMovedAccounts = 7,
    SummaryStatement = 8,
    OutgoingTransferCountForAgents = 9,
    ExchangeRates = 10
}

public enum ScheduledTargetKind : byte
{
    AllAccounts = 1,
    Account = 2,
    AccountCollection = 3,
    PhoneNumber = 4
}

public enum ScheduledDestinationKind : byte
{
    PrivateOnly = 1,
    GroupOnly = 2,
    PrivateAndGroup = 3
}

/// <summary>
/// Weekdays start at Saturday = 2, so these values do not line up with System.DayOfWeek (Sunday =
/// 0) and need an explicit mapping when converting.
/// </summary>
public enum ScheduleRecurrenceKind : byte
{
    Daily = 1,
    Saturday = 2,
    Sunday = 3,
    Monday = 4,
    Tuesday = 5,
    Wednesday = 6,
    Thursday = 7,
    Friday = 8,
    MonthStart = 9,
    MonthEnd = 10
}

public enum ScheduleMisfirePolicy : byte
{
    Skip = 1,
    RunImmediatelyWithinWindow = 2
}

/// <summary>
/// Pending is 0, the default of an unset byte, while every other enum here starts at 1 and has no
/// member for zero.
/// </summary>
public enum ScheduledExecutionState : byte
{
    Pending = 0,
    Claimed = 1,
    Processing = 2,
    Completed = 3,
    RetryScheduled = 4,
    DeadLetter = 5,
    Skipped = 6
}
