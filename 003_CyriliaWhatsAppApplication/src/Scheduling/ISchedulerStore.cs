namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>Durable scheduling management and claim boundary. Implementations store provider-neutral
/// metadata and local internal handler options; selected actions must reference one of the fixed
/// allowlisted handlers and must never resolve from a dynamic job type. Work claiming uses a lease
/// so duplicate scheduler instances cannot process one due job concurrently. User execution
/// actions must remain one-shot and may not create reports without a bound report route.</summary>
public interface ISchedulerStore
{
    /// <summary>
    /// Lists scheduled jobs.
    /// </summary>
    Task<IReadOnlyList<ScheduledJobRecord>>
        ReadJobsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Lists the latest execution of each job.
    /// </summary>
    Task<IReadOnlyList<ScheduledExecutionSummary>>
        ReadLatestExecutionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Lists account collections.
    /// </summary>
    Task<IReadOnlyList<SchedulerAccountCollectionRecord>>
        ReadCollectionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Lists the accounts that can be targeted.
    /// </summary>
    Task<IReadOnlyList<SchedulerTargetOption>>
        ReadAccountTargetsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Saves a job; the result reports success or rejection.
    /// </summary>
    Task<SchedulerMutationResult> SaveJobAsync(
        SaveScheduledJobCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Saves an account collection.
    /// </summary>
    Task<SchedulerMutationResult> SaveCollectionAsync(
        SaveSchedulerAccountCollectionCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Claims jobs due at nowUtc, up to batchSize, under a lease for leaseOwner.
    /// </summary>
    Task<IReadOnlyList<ClaimedScheduledExecution>> ClaimDueAsync(
        string leaseOwner,
        DateTime nowUtc,
        TimeSpan leaseDuration,
        int batchSize,
        CancellationToken cancellationToken);

    /// <summary>
    /// Completes the execution together with the messages it produced.
    /// </summary>
    Task CompleteAsync(
        ClaimedScheduledExecution execution,
        IReadOnlyList<ScheduledOutboundDraft> messages,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records a failure; once maxAttempts is reached the execution is not retried.
    /// </summary>
    Task FailAsync(
        ClaimedScheduledExecution execution,
        string errorCode,
        string safeErrorText,
        int maxAttempts,
        DateTime nowUtc,
        CancellationToken cancellationToken);
}
