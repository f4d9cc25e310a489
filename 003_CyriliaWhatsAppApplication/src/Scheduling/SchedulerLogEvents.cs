/*
 * Fixed scheduler event ids, 4400 to 4403, mark execution start, completion and failure, plus
 * failure to persist a failure, for filtering logs by id.
 */
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public static class SchedulerLogEvents
{
    public static readonly EventId ExecutionStarted = new(4400, nameof(ExecutionStarted));
    public static readonly EventId ExecutionCompleted = new(4401, nameof(ExecutionCompleted));
    public static readonly EventId ExecutionFailed = new(4402, nameof(ExecutionFailed));
    public static readonly EventId FailurePersistenceFailed = new(4403, nameof(FailurePersistenceFailed));
}
