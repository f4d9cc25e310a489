namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>Creates deterministic internal outbound requests for one claimed execution. Handlers must
/// derive their read window from the claimed exclusive cursor/evaluation time, must not read render,
/// provider or master-data tables, and must build only durable queue requests.</summary>
public interface IScheduledTaskHandler
{
    /// <summary>
    /// Returns the drafts to queue; the scheduler store persists them on completion.
    /// </summary>
    Task<IReadOnlyList<ScheduledOutboundDraft>> ExecuteAsync(
        ClaimedScheduledExecution execution,
        CancellationToken cancellationToken);
}
