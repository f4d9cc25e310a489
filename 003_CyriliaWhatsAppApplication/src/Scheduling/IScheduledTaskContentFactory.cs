namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>Internal, deterministic task renderer. Implementations must use only explicit account
/// scope, immutable business-date scope and provider read ports; `[name]` requests one safe provider
/// agent preference supplied by an implementation and must not parse arbitrary templates or accept
/// caller-supplied card data.</summary>
public interface IScheduledTaskContentFactory
{
    /// <summary>
    /// Builds the content for one target of a claimed execution.
    /// </summary>
    Task<ScheduledTaskContent> BuildAsync(
        ClaimedScheduledExecution execution,
        ScheduledTaskTarget target,
        CancellationToken cancellationToken);
}
