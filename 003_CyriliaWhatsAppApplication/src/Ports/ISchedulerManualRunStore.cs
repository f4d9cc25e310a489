using Cyrilia.WhatsApp.Application.Scheduling;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Requests an immediate run of a scheduled job.
/// </summary>
public interface ISchedulerManualRunStore
{
    Task<SchedulerMutationResult> RequestRunNowAsync(long jobId, byte[] expectedRowVersion, Guid requestId, string operatorName, CancellationToken cancellationToken);
}
