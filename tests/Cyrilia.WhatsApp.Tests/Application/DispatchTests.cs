/*
 * Tests the outbound dispatcher. It claims messages, calls the provider and records one completed
 * attempt with the next state and retry time chosen through RetryPolicy. The Queue stub returns
 * its fixed messages on each claim, accepts every lease renewal and route snapshot, and records
 * each CompleteAttemptAsync call, so tests read the decision from Completed. The cases cover
 * success, transient failure before and at the retry limit, a transfer blocked while live sending
 * is off, fake mode with a router that resolves nothing, and a gateway provider with no active
 * provider account.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;
using Cyrilia.WhatsApp.Provider.Fake;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class DispatchTests
{
    /// <summary>
    /// Queue stub that grants every lease and hands out an attempt handle carrying the message's
    /// own AttemptNo. Only completions are kept.
    /// </summary>
    private sealed class Queue(params ClaimedOutboundMessage[] messages) : IOutboundQueueStore
    {
        public List<(ProviderSendResult Result, OutboundMessageState State, DateTime? Next)> Completed { get; } = [];
        public Task<IReadOnlyList<ClaimedOutboundMessage>> ClaimAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ClaimedOutboundMessage>>(messages);
        public Task<bool> RenewLeaseAsync(ClaimedOutboundMessage message, TimeSpan leaseDuration, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<DeliveryAttemptHandle> StartAttemptAsync(ClaimedOutboundMessage message, CancellationToken cancellationToken) => Task.FromResult(new DeliveryAttemptHandle(1, message.AttemptNo));
        public Task<bool> SnapshotResolvedRouteAsync(ClaimedOutboundMessage message, WhatsAppDeviceRouteResolution resolution, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task CompleteAttemptAsync(ClaimedOutboundMessage message, ProviderSendResult providerResult, int durationMs, OutboundMessageState nextState, DateTime? nextAvailableUtc, CancellationToken cancellationToken)
        { Completed.Add((providerResult, nextState, nextAvailableUtc)); return Task.CompletedTask; }
        public Task<int> RecoverExpiredLeasesAsync(CancellationToken cancellationToken) => Task.FromResult(0);
    }

    /// <summary>
    /// Claimed message with id 7. Its attempt number drives the retry decision, and its routing
    /// operation code selects special handling such as the transfer gate.
    /// </summary>
    private static ClaimedOutboundMessage Message(int attemptNo, string operation = "Manual") =>
        new(7, RecipientType.PrivatePhone, "967712345678", "hello", null, null, Guid.NewGuid(), DateTime.UtcNow.AddMinutes(1), attemptNo, RoutingOperationCode: operation);

    /// <summary>
    /// Runs one dispatch batch synchronously with the default retry policy and the session
    /// "session". transferLive is the first option and decides whether transfer messages may be
    /// sent.
    /// </summary>
    private static (Queue Queue, DispatchBatchResult Result) Run(ClaimedOutboundMessage message, FakeWhatsAppProvider provider, bool transferLive = true)
    {
        var queue = new Queue(message);
        var result = new DispatchOutboundMessagesUseCase(queue, provider, new OutboundDispatchOptions(transferLive, RetryPolicy.Default, "session"))
            .ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, CancellationToken.None).GetAwaiter().GetResult();
        return (queue, result);
    }

    [Theory]
    [InlineData(ProviderResultClass.Success, 1, OutboundMessageState.Sent)]
    [InlineData(ProviderResultClass.TransientFailure, 1, OutboundMessageState.RetryScheduled)]
    [InlineData(ProviderResultClass.TransientFailure, 5, OutboundMessageState.DeadLetter)]
    public void Send_result_is_completed_with_the_retry_decision(ProviderResultClass outcome, int attemptNo, OutboundMessageState expected)
    {
        // The provider result counts as successful only for the Success class and always carries
        // the same reference.
        var provider = new FakeWhatsAppProvider { TextBehavior = r => new(outcome == ProviderResultClass.Success, outcome, "ref") };
        var (queue, result) = Run(Message(attemptNo), provider);
        var completed = Assert.Single(queue.Completed);
        Assert.Equal(expected, completed.State);
        // Only RetryScheduled sets a next-available time. Sent and DeadLetter leave it null.
        Assert.Equal(expected == OutboundMessageState.RetryScheduled, completed.Next is not null);
        // Exactly one of the six counts is 1: the second for Sent, the third for RetryScheduled
        // and the fifth for DeadLetter. The first count is the one claimed message.
        Assert.Equal(new DispatchBatchResult(1, expected == OutboundMessageState.Sent ? 1 : 0, expected == OutboundMessageState.RetryScheduled ? 1 : 0, 0, expected == OutboundMessageState.DeadLetter ? 1 : 0, 0), result);
    }

    [Fact]
    public void Transfer_is_not_sent_while_live_send_is_disabled()
    {
        var called = false;
        // The flag records whether the provider was reached at all.
        var provider = new FakeWhatsAppProvider { TextBehavior = _ => { called = true; return null!; } };
        var (queue, _) = Run(Message(1, "TransferOutgoing"), provider, transferLive: false);
        Assert.False(called);
        // A transfer blocked by the disabled live switch is completed once as Failed rather than
        // rescheduled.
        Assert.Equal(OutboundMessageState.Failed, Assert.Single(queue.Completed).State);
    }

    /// <summary>
    /// Router that resolves every request to null, so fake-mode dispatch can succeed only if it
    /// does not depend on a resolved route.
    /// </summary>
    private sealed class NoRoute : IWhatsAppDeviceRouter
    {
        public Task<WhatsAppDeviceRouteResolution> ResolveAsync(WhatsAppDeviceRouteRequest request, CancellationToken cancellationToken) => Task.FromResult<WhatsAppDeviceRouteResolution>(null!);
    }

    [Fact]
    public async Task Fake_mode_sends_a_message_without_device_or_route_under_the_worker_default_session()
    {
        string? device = null;
        // Captures the device id the dispatcher put on the send request. The assertions below
        // require it to be non-blank even though no route was resolved.
        var provider = new FakeWhatsAppProvider { TextBehavior = r => { device = r.DeviceId; return null!; } };
        var queue = new Queue(Message(1));
        // The options come from the worker's own factory in non-gateway mode, which supplies a
        // default session id. Gateway mode leaves that id null, as the last assertion checks.
        await new DispatchOutboundMessagesUseCase(queue, provider, Cyrilia.WhatsApp.Worker.Program.DispatchOptions(belritra: false), new NoRoute())
            .ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, CancellationToken.None);
        Assert.Equal(OutboundMessageState.Sent, Assert.Single(queue.Completed).State);
        Assert.False(string.IsNullOrWhiteSpace(device));
        Assert.Null(Cyrilia.WhatsApp.Worker.Program.DispatchOptions(belritra: true).DefaultSessionId);
    }

    private sealed class NoAccount : IProviderAccountStore
    {
        public Task<long> UpsertAsync(ProviderAccountMetadata metadata, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ActiveProviderAccount?> LoadActiveAsync(CancellationToken cancellationToken) => Task.FromResult<ActiveProviderAccount?>(null);
    }

    [Theory]
    [InlineData(OutboundPayloadKind.Standard, OutboundMessageState.RetryScheduled)]
    [InlineData(OutboundPayloadKind.Template, OutboundMessageState.Failed)]
    public async Task Send_that_never_reached_the_gateway_is_retried_and_a_template_without_sender_ends(OutboundPayloadKind kind, OutboundMessageState expected)
    {
        // As the Worker joins Belritra mode while no provider account is enabled; no template sender.
        var provider = new DynamicBelritraWhatsAppProvider(new HttpClient(), new ProductDbProviderEndpointSource(new NoAccount()), null!);
        // Only PayloadKind differs between the two cases, so the final state depends on the
        // payload kind alone.
        var queue = new Queue(Message(1) with { PayloadKind = kind });
        await new DispatchOutboundMessagesUseCase(queue, provider, new OutboundDispatchOptions(true, RetryPolicy.Default, "session"))
            .ExecuteAsync("worker", TimeSpan.FromMinutes(1), 10, CancellationToken.None);
        Assert.Equal(expected, Assert.Single(queue.Completed).State);
    }
}
