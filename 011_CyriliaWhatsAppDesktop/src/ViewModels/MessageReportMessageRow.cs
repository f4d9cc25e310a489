/*
 * Read-only presentation rows over report results. Each property forwards a field of the wrapped
 * report item, converting UTC timestamps with ToLocalTime and mapping the message state through
 * the shared report label helper.
 */
using Cyrilia.WhatsApp.Application.Reporting;
using System;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>Presentation row for a retained report message.</summary>
public sealed class MessageReportMessageRow
{
    private readonly MessageReportMessageItem _item;

    /// <summary>
    /// The item is kept as given and read again on every property access, so the row holds no
    /// values of its own.
    /// </summary>
    public MessageReportMessageRow(MessageReportMessageItem item) => _item = item;
    public DateTime StateChangedLocal => _item.StateChangedUtc.ToLocalTime();
    public long MessageId => _item.MessageId;
    public DateTime CreatedLocal => _item.CreatedUtc.ToLocalTime();
    public DateTime? SentLocal => _item.SentUtc?.ToLocalTime();
    public DateTime EventLocal => _item.EventUtc.ToLocalTime();
    public string AccountName => _item.AccountName;
    public string RecipientMasked => _item.RecipientMasked;
    public string Operation => _item.Operation;
    public string StateLabel => ReportsViewModelStateLabels.Label(_item.State);
    public int AttemptCount => _item.AttemptCount;
    public string? LastErrorCode => _item.LastErrorCode;
}

/// <summary>Presentation row for a retained aggregate period.</summary>
public sealed class MessageReportPeriodRow
{
    private readonly MessageReportPeriodMetric _item;

    public MessageReportPeriodRow(MessageReportPeriodMetric item) => _item = item;
    public DateTime PeriodLocal => _item.PeriodUtc.ToLocalTime();
    /// <summary>
    /// The raw UTC value is exposed beside the local one, so this value does not shift with the
    /// machine's time zone.
    /// </summary>
    public DateTime PeriodUtc => _item.PeriodUtc;
    public long Created => _item.Created;
    public long Sent => _item.Sent;
    public long Pending => _item.Pending;
    public long RetryScheduled => _item.RetryScheduled;
    public long Failed => _item.Failed;
    public long DeadLetter => _item.DeadLetter;
}
