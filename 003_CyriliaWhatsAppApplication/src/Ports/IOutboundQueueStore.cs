using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Claims and records one provider send attempt atomically. Implementations stay responsible for lease checks in
/// their mutation predicate and must never expose lease tokens outside the returned claim.
/// </summary>
public interface IOutboundQueueStore
{
    /// <summary>
    /// Claims up to batchSize messages for leaseOwner for leaseDuration.
    /// </summary>
    Task<IReadOnlyList<ClaimedOutboundMessage>> ClaimAsync(
        string leaseOwner,
        TimeSpan leaseDuration,
        int batchSize,
        CancellationToken cancellationToken);

    /// <summary>Extends a still-active Sending lease. CompleteAttemptAsync already renews atomically for its
    /// final state; this is for long-running provider work that must not hold a database transaction.</summary>
    Task<bool> RenewLeaseAsync(
        ClaimedOutboundMessage message,
        TimeSpan leaseDuration,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records the start of a send attempt and returns its handle.
    /// </summary>
    Task<DeliveryAttemptHandle> StartAttemptAsync(
        ClaimedOutboundMessage message,
        CancellationToken cancellationToken);

    /// <summary>
    /// Stores the resolved device route on the claimed message; false means the claim no longer
    /// holds.
    /// </summary>
    Task<bool> SnapshotResolvedRouteAsync(
        ClaimedOutboundMessage message,
        WhatsAppDeviceRouteResolution resolution,
        CancellationToken cancellationToken);

    /// <summary>
    /// Stores the provider result and the next state together; nextAvailableUtc applies only when
    /// the message is retried.
    /// </summary>
    Task CompleteAttemptAsync(
        ClaimedOutboundMessage message,
        ProviderSendResult providerResult,
        int durationMs,
        Domain.Messaging.OutboundMessageState nextState,
        DateTime? nextAvailableUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Releases expired Sending leases and returns how many were released.
    /// </summary>
    Task<int> RecoverExpiredLeasesAsync(
        CancellationToken cancellationToken);
}
