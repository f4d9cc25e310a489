namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>Resolves one immutable target set after recipient preferences are loaded.
/// Recipient rows may also be filtered by deterministic job metadata such as a daily-report
/// personalization mode, but the target policy remains fail-closed for unrecognized criteria.
/// `[name]` is deliberately not a target and must never select a chat.</summary>
public interface ISchedulerTargetResolver
{
    /// <summary>
    /// Resolves the targets of one job.
    /// </summary>
    Task<IReadOnlyList<ScheduledTaskTarget>> ResolveAsync(
        ScheduledJobRecord job,
        CancellationToken cancellationToken);
}
