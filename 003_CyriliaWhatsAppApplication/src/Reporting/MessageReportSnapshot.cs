namespace Cyrilia.WhatsApp.Application.Reporting;

/// <summary>
/// Report results for a UTC window with an exclusive end: summary, timeline, operation and account
/// breakdowns, errors and listed messages.
/// </summary>
public sealed record MessageReportSnapshot(
    DateTime FromUtc,
    DateTime ToUtcExclusive,
    MessageReportSummary Summary,
    IReadOnlyList<MessageReportPeriodMetric> Timeline,
    IReadOnlyList<MessageReportBreakdownItem> Operations,
    IReadOnlyList<MessageReportBreakdownItem> Accounts,
    IReadOnlyList<MessageReportErrorItem> Errors,
    IReadOnlyList<MessageReportMessageItem> Messages);
