/*
 * Claims due scheduled executions under a lease, runs each through a task handler, and records
 * either completion with the handler's message drafts or a failure. The records describe a claimed
 * execution (job, due time, business date, lease token, attempt number, account bindings), the
 * text, attachment or template a task produces, and an execution's stored state. Claimed
 * executions are handled one after another. A failure in one is logged and recorded, and then the
 * loop goes on to the next.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record ScheduledExecutionSummary(
    long ScheduledJobExecutionId,
    long ScheduledJobId,
    ScheduledExecutionState State,
    DateTime DueUtc,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    int AttemptCount,
    int OutboundCount,
    string? ErrorCode,
    string? ErrorText,
    string? SkippedReason);

public sealed record ClaimedScheduledExecution(
    long ScheduledJobExecutionId,
    ScheduledJobRecord Job,
    DateTime DueUtc,
    BusinessDate BusinessDate,
    Guid LeaseToken,
    int AttemptNo)
{
    /// <summary>
    /// This has no initializer, so it stays null unless the creator sets it in an object
    /// initializer.
    /// </summary>
    public IReadOnlyList<AccountWorkStamp> AccountBindings { get; init; }
}

public sealed record ScheduledOutboundAttachment(
    string FileName,
    string ContentType,
    byte[] Content,
    byte DeliveryKind = 0,
    string? MetadataText = null,
    long? DocumentTemplateVersionId = null);

public sealed record ScheduledTaskContent(
    string MessageText,
    ScheduledOutboundAttachment? Attachment,
    PreparedTemplateDelivery? Template = null);

/// <summary>
/// Claims due executions, runs each through the task handler and completes it with the drafts; a
/// failing run is recorded for retry until RetryPolicy.Default's attempts are used up. A failure
/// that can't be recorded is logged and left to lease recovery.
/// </summary>
public sealed class ScheduledJobExecutioner(ISchedulerStore store, IScheduledTaskHandler handler, ILogger<ScheduledJobExecutioner>? logger = null)
{
    private readonly ILogger log = logger ?? NullLogger<ScheduledJobExecutioner>.Instance;

    public async Task<int> ExecuteAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, CancellationToken cancellationToken)
    {
        // The current UTC time is passed as the claim moment. The owner, lease length and batch
        // size go to the store unchanged.
        var claimed = await store.ClaimDueAsync(leaseOwner, DateTime.UtcNow, leaseDuration, batchSize, cancellationToken).ConfigureAwait(false);
        foreach (var execution in claimed)
        {
            log.LogInformation(SchedulerLogEvents.ExecutionStarted, "Scheduled execution started. ScheduledJobExecutionId={ExecutionId} AttemptNo={AttemptNo}", execution.ScheduledJobExecutionId, execution.AttemptNo);
            try
            {
                var drafts = await handler.ExecuteAsync(execution, cancellationToken).ConfigureAwait(false);
                // The whole claimed record is passed back, so the store receives the lease token
                // and attempt number it handed out.
                await store.CompleteAsync(execution, drafts, cancellationToken).ConfigureAwait(false);
                log.LogInformation(SchedulerLogEvents.ExecutionCompleted, "Scheduled execution completed. ScheduledJobExecutionId={ExecutionId} Messages={Count}", execution.ScheduledJobExecutionId, drafts.Count);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                log.LogWarning(SchedulerLogEvents.ExecutionFailed, exception, "Scheduled execution failed. ScheduledJobExecutionId={ExecutionId}", execution.ScheduledJobExecutionId);
                try
                {
                    // For AccountWorkChangedException, the exception message becomes the error
                    // code. Every other exception gets "SCHEDULE_FAILED". The message is always
                    // sent as the error text.
                    await store.FailAsync(execution, exception is AccountWorkChangedException ? exception.Message : "SCHEDULE_FAILED", exception.Message,
                        RetryPolicy.Default.MaxAttempts, DateTime.UtcNow, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception failure) when (!cancellationToken.IsCancellationRequested)
                {
                    log.LogError(SchedulerLogEvents.FailurePersistenceFailed, failure, "Scheduled execution failure could not be recorded. ScheduledJobExecutionId={ExecutionId}", execution.ScheduledJobExecutionId);
                }
            }
        }
        // The count is of claimed executions, not successful ones. For example, three claimed with
        // one failing still returns 3.
        return claimed.Count;
    }
}
