/*
 * Wraps a scheduled task kind for display, giving its label, a group heading and a numeric group
 * key so that kinds can be listed in ordered groups.
 */
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public sealed class ScheduledTaskOption
{
    public ScheduledTaskOption(ScheduledTaskKind kind)
    {
        Kind = kind;
    }

    public ScheduledTaskKind Kind { get; }
    public string Label => SchedulerLabels.Describe(Kind);

    /// <summary>
    /// Any kind not named in the first four arms gets 4.
    /// </summary>
    public int GroupOrder => Kind switch
    {
        ScheduledTaskKind.DetailedEndOfDayStatement or ScheduledTaskKind.DetailedStatement or ScheduledTaskKind.SummaryStatement => 0,
        ScheduledTaskKind.DetailedMovedAccounts or ScheduledTaskKind.SummaryMovedAccounts => 1,
        ScheduledTaskKind.BalanceConfirmation or ScheduledTaskKind.PaymentRequest => 2,
        ScheduledTaskKind.DailyDocumentsPdf or ScheduledTaskKind.OutgoingTransferCountForAgents => 3,
        _ => 4,
    };

    /// <summary>
    /// Derived from GroupOrder, so key and heading always agree; for example PaymentRequest gives 2
    /// and the balances heading, and every unlisted kind gets the rates heading.
    /// </summary>
    public string Group => GroupOrder switch
    {
        0 => ReplacementText.TaskGroupStatements,
        1 => ReplacementText.TaskGroupMoved,
        2 => ReplacementText.TaskGroupBalances,
        3 => ReplacementText.TaskGroupDocuments,
        _ => ReplacementText.TaskGroupRates,
    };
}
