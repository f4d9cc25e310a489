/*
 * Tests worker jobs other than plain dispatch. The scheduled job executioner completes or fails a
 * claimed execution according to its handler. The auto-reply account resolver decides whether an
 * incoming sender may get auto-replies and for which notification accounts. The daily-entry guard
 * stops an outbound message whose source entry is not ready. Each stub returns one fixed item on
 * claim and records only the outcome a test checks, and the interface members a test does not need
 * throw NotSupportedException, so an unexpected call fails the test.
 */
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Fake;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class WorkerJobsTests
{
    /// <summary>
    /// Scheduler stub that records "Completed:" with the draft count, or "Failed:" with the error
    /// code.
    /// </summary>
    private sealed class Scheduler(ClaimedScheduledExecution execution) : ISchedulerStore
    {
        public List<string> Outcomes { get; } = [];
        public Task<IReadOnlyList<ClaimedScheduledExecution>> ClaimDueAsync(string leaseOwner, DateTime nowUtc, TimeSpan leaseDuration, int batchSize, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ClaimedScheduledExecution>>([execution]);
        public Task CompleteAsync(ClaimedScheduledExecution execution, IReadOnlyList<ScheduledOutboundDraft> messages, CancellationToken cancellationToken) { Outcomes.Add("Completed:" + messages.Count); return Task.CompletedTask; }
        public Task FailAsync(ClaimedScheduledExecution execution, string errorCode, string safeErrorText, int maxAttempts, DateTime nowUtc, CancellationToken cancellationToken) { Outcomes.Add("Failed:" + errorCode); return Task.CompletedTask; }
        public Task<IReadOnlyList<ScheduledJobRecord>> ReadJobsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<IReadOnlyList<ScheduledExecutionSummary>> ReadLatestExecutionsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<IReadOnlyList<SchedulerAccountCollectionRecord>> ReadCollectionsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<IReadOnlyList<SchedulerTargetOption>> ReadAccountTargetsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<SchedulerMutationResult> SaveJobAsync(SaveScheduledJobCommand command, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<SchedulerMutationResult> SaveCollectionAsync(SaveSchedulerAccountCollectionCommand command, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    /// <summary>
    /// The handler either throws as if the target had no active recipients or returns one
    /// private-phone draft. The executioner must turn the throw into a FailAsync call instead of
    /// letting it escape.
    /// </summary>
    private sealed class Handler(bool fails) : IScheduledTaskHandler
    {
        public Task<IReadOnlyList<ScheduledOutboundDraft>> ExecuteAsync(ClaimedScheduledExecution execution, CancellationToken cancellationToken) => fails
            ? throw new InvalidOperationException("Scheduled target resolved to no active recipients.")
            : Task.FromResult<IReadOnlyList<ScheduledOutboundDraft>>([new(1, RecipientType.PrivatePhone, "967712345678", "text", "Scheduler.Statement")]);
    }

    [Theory]
    [InlineData(false, "Completed:1")]
    [InlineData(true, "Failed:SCHEDULE_FAILED")]
    public async Task Scheduled_execution_is_completed_or_failed_by_its_handler(bool fails, string outcome)
    {
        // Job 5 has mostly default fields, which the handler stub never reads.
        var job = new ScheduledJobRecord(5, "job", default, default, TimeOfDay.MinValue, "UTC", default, "", default, "", default, 0, null, true, null, "", []);
        var store = new Scheduler(new ClaimedScheduledExecution(9, job, DateTime.UtcNow, BusinessDate.FromDateTime(DateTime.Today), Guid.NewGuid(), 1));
        // ExecuteAsync returns 1, the one processed execution, whether the handler succeeded or
        // threw.
        Assert.Equal(1, await new ScheduledJobExecutioner(store, new Handler(fails)).ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, CancellationToken.None));
        // Exactly one outcome is recorded per execution: one completed draft, or a failure with
        // code SCHEDULE_FAILED.
        Assert.Equal([outcome], store.Outcomes);
    }

    [Theory]
    [InlineData(true, false, new long[0], false, new long[0])]
    [InlineData(true, false, new long[] { -1, 4 }, true, new long[] { 4 })]
    [InlineData(false, false, new long[0], false, new long[0])]
    [InlineData(false, true, new long[0], true, new long[0])]
    [InlineData(false, false, new long[] { 4, 4, 6 }, true, new long[] { 4, 6 })]
    public void Incoming_sender_gets_its_auto_reply_accounts(bool group, bool allowUnknown, long[] rows, bool allowed, long[] accounts)
    {
        // -1 stands for the NULL id of a group that has no linked account.
        var resolution = AutoReplyAccountResolver.Choose(group, allowUnknown, rows.Select(id => id < 0 ? (long?)null : id).ToList());
        Assert.Equal(allowed, resolution.Allowed);
        Assert.Equal(accounts, resolution.CandidateNotificationAccountIds);
    }

    /// <summary>
    /// Guard stub that returns a fixed source check and records whether the dispatcher chose to
    /// defer.
    /// </summary>
    private sealed class Guard(DailyEntrySourceCheck check) : IDailyEntryDispatchGuard
    {
        public bool Deferred { get; private set; }
        public Task<DailyEntrySourceCheck> CheckAsync(long outboundMessageId, CancellationToken ct) => Task.FromResult(check);
        public Task<bool> DeferAsync(ClaimedOutboundMessage message, string reason, CancellationToken ct) { Deferred = true; return Task.FromResult(true); }
    }

    /// <summary>
    /// Queue stub that keeps only the next state of each completed attempt.
    /// </summary>
    private sealed class Queue(ClaimedOutboundMessage message) : IOutboundQueueStore
    {
        public List<OutboundMessageState> Completed { get; } = [];
        public Task<IReadOnlyList<ClaimedOutboundMessage>> ClaimAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ClaimedOutboundMessage>>([message]);
        public Task<bool> RenewLeaseAsync(ClaimedOutboundMessage message, TimeSpan leaseDuration, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<DeliveryAttemptHandle> StartAttemptAsync(ClaimedOutboundMessage message, CancellationToken cancellationToken) => Task.FromResult(new DeliveryAttemptHandle(1, message.AttemptNo));
        public Task<bool> SnapshotResolvedRouteAsync(ClaimedOutboundMessage message, WhatsAppDeviceRouteResolution resolution, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task CompleteAttemptAsync(ClaimedOutboundMessage message, ProviderSendResult providerResult, int durationMs, OutboundMessageState nextState, DateTime? nextAvailableUtc, CancellationToken cancellationToken) { Completed.Add(nextState); return Task.CompletedTask; }
        public Task<int> RecoverExpiredLeasesAsync(CancellationToken cancellationToken) => Task.FromResult(0);
    }

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(false, false, true)]
    public async Task Daily_entry_whose_source_is_not_ready_is_deferred_or_refused_unsent(bool retry, bool deferred, bool failed)
    {
        var called = false;
        var provider = new FakeWhatsAppProvider { TextBehavior = _ => { called = true; return null!; } };
        // The check's first value is false and its second is the case's retry flag.
        var guard = new Guard(new(false, retry, "DailyEntryNotPosted"));
        // The DailyEntry routing operation code is what makes the dispatcher consult the guard.
        var queue = new Queue(new(7, RecipientType.PrivatePhone, "967712345678", "entry", null, null, Guid.NewGuid(), DateTime.UtcNow.AddMinutes(1), 1, RoutingOperationCode: "DailyEntry"));
        await new DispatchOutboundMessagesUseCase(queue, provider, new OutboundDispatchOptions(true, RetryPolicy.Default, "session"), dailyEntries: guard)
            .ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, CancellationToken.None);
        Assert.False(called);
        Assert.Equal(deferred, guard.Deferred);
        // SequenceEqual requires exactly one Failed completion in the refused case. In the
        // deferred case it requires anything other than that single Failed.
        Assert.Equal(failed, queue.Completed.SequenceEqual([OutboundMessageState.Failed]));
    }
}
