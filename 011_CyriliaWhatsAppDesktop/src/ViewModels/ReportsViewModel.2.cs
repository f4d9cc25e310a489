/*
 * Wraps reporting results in read-only row objects for display. Each row holds one item from the
 * Reporting layer and forwards its values. UTC timestamps become local time, and a message's state
 * becomes an Arabic label via ReportsViewModelStateLabels.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class MessageReportPeriodRow
{
    private readonly Cyrilia.WhatsApp.Application.Reporting.MessageReportPeriodMetric _metric;

    public MessageReportPeriodRow(Cyrilia.WhatsApp.Application.Reporting.MessageReportPeriodMetric item) => _metric = item;
    /// <summary>
    /// ToLocalTime runs on every read, so the shown value follows the machine's current time zone
    /// rules rather than a value fixed when the row was built.
    /// </summary>
    public DateTime PeriodLocal => _metric.PeriodUtc.ToLocalTime();
    public long Created => _metric.Created;
    public long Sent => _metric.Sent;
    public long Pending => _metric.Pending;
    public long RetryScheduled => _metric.RetryScheduled;
    public long Failed => _metric.Failed;
    public long DeadLetter => _metric.DeadLetter;
}

public sealed class MessageReportMessageRow
{
    private readonly Cyrilia.WhatsApp.Application.Reporting.MessageReportMessageItem _item;
    public MessageReportMessageRow(Cyrilia.WhatsApp.Application.Reporting.MessageReportMessageItem item) => _item = item;
    public long MessageId => _item.MessageId;
    public DateTime CreatedLocal => _item.CreatedUtc.ToLocalTime();
    /// <summary>
    /// A null SentUtc stays null, so a message that was never sent shows no send time instead of a
    /// default date.
    /// </summary>
    public DateTime? SentLocal => _item.SentUtc?.ToLocalTime();
    public DateTime EventLocal => _item.EventUtc.ToLocalTime();
    public string AccountName => _item.AccountName;
    public string RecipientMasked => _item.RecipientMasked;
    public string Operation => _item.Operation;
    /// <summary>
    /// States that Label does not map fall back to the enum member name, so a row never gets an
    /// empty state text.
    /// </summary>
    public string StateLabel => ReportsViewModelStateLabels.Label(_item.State);
    public int AttemptCount => _item.AttemptCount;
    public string? LastErrorCode => _item.LastErrorCode;
}
