/*
 * Lease-based work queue for incoming messages. ClaimAsync hands out a batch under a lease owner
 * and duration. A claimed item can then be turned into an auto-reply request, ignored with a
 * reason, or failed with a retry flag and next available time. Ignore and fail identify the item
 * by message id plus lease token, and expired leases are recovered in bulk with a count.
 */
using Cyrilia.WhatsApp.Application.AutoReply;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IIncomingMessageQueueStore
{
    Task<IReadOnlyList<ClaimedIncomingMessage>> ClaimAsync(
        string leaseOwner,
        TimeSpan leaseDuration,
        int batchSize,
        CancellationToken cancellationToken);

    Task<long> CreateRequestAndCompleteAsync(
        ClaimedIncomingMessage incoming,
        AutoReplyRequestDraft draft,
        CancellationToken cancellationToken);

    Task IgnoreAsync(
        long incomingMessageId,
        Guid leaseToken,
        string reason,
        CancellationToken cancellationToken);

    Task FailAsync(
        long incomingMessageId,
        Guid leaseToken,
        bool retry,
        DateTime availableUtc,
        string error,
        CancellationToken cancellationToken);

    Task<int> RecoverExpiredAsync(CancellationToken cancellationToken);
}
