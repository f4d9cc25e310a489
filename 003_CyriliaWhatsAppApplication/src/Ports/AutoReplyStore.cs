/*
 * Ports for the auto-reply flow: command lookup by normalized alias, account candidates per
 * request, account resolution for an incoming message, a leased request queue, and management of
 * commands and settings. A worker claims requests under a lease owner and duration, then ends each
 * with one of the Complete methods or with FailAsync. Management reads and writes commands and
 * runtime settings apart from the queue.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAutoReplyCatalogStore
{
    /// <summary>
    /// The alias must already be normalized by the caller; the nullable result lets a lookup report
    /// no match, so callers must handle null.
    /// </summary>
    Task<AutoReplyCommandDefinition?> ResolveAsync(
        string normalizedAlias,
        CancellationToken cancellationToken);

    Task<AutoReplyCommandDefinition?> GetSystemMenuAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<AutoReplyCommandDefinition>> ListActiveServicesAsync(CancellationToken cancellationToken);
}

public interface IAutoReplyAccountCandidateStore
{
    Task<IReadOnlyList<AutoReplyAccountCandidate>> LoadAsync(
        long autoReplyRequestId,
        CancellationToken cancellationToken);
}

public interface IAutoReplyAccountResolver
{
    Task<AutoReplyAccountResolution> ResolveAsync(
        ClaimedIncomingMessage incoming,
        CancellationToken cancellationToken);
}

public interface IAutoReplyRequestQueueStore
{
    /// <summary>
    /// Claims at most batchSize requests for leaseOwner for leaseDuration; includeBusinessQueries
    /// is passed through to decide whether business-query requests are included.
    /// </summary>
    Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimAsync(
        string leaseOwner,
        TimeSpan leaseDuration,
        int batchSize,
        bool includeBusinessQueries,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same lease parameters as ClaimAsync but selects by one action code instead of the
    /// business-query flag.
    /// </summary>
    Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimByActionAsync(
        string leaseOwner,
        TimeSpan leaseDuration,
        int batchSize,
        string actionCode,
        CancellationToken cancellationToken);

    /// <summary>
    /// The three Complete methods share the claimed request and an outgoing idempotency key, and
    /// differ only in whether the reply is text, a document or a prepared template; each returns a
    /// long.
    /// </summary>
    Task<long> CompleteWithTextResponseAsync(
        ClaimedAutoReplyRequest request,
        string messageText,
        byte[] outgoingIdempotencyKey,
        CancellationToken cancellationToken);

    Task<long> CompleteWithDocumentResponseAsync(
        ClaimedAutoReplyRequest request,
        AutoReplyDocumentResponse response,
        byte[] outgoingIdempotencyKey,
        CancellationToken cancellationToken);

    Task<long> CompleteWithTemplateResponseAsync(
        ClaimedAutoReplyRequest request,
        PreparedTemplateDelivery template,
        byte[] outgoingIdempotencyKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Identifies the request by id plus lease token rather than by the claimed object, and the
    /// caller chooses the next state and the UTC time the request becomes available again.
    /// </summary>
    Task FailAsync(
        long autoReplyRequestId,
        Guid leaseToken,
        AutoReplyRequestState nextState,
        DateTime availableUtc,
        string error,
        CancellationToken cancellationToken);

    Task<int> RecoverExpiredAsync(
        CancellationToken cancellationToken);
}

public interface IAutoReplyManagementStore
{
    Task<IReadOnlyList<AutoReplyCommandManagementItem>> ReadCommandsAsync(CancellationToken cancellationToken);

    Task<AutoReplyRuntimeSettings> ReadSettingsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// take sets how many recent requests are read.
    /// </summary>
    Task<IReadOnlyList<AutoReplyRecentRequest>> ReadRecentRequestsAsync(int take, CancellationToken cancellationToken);

    Task<AutoReplyMutationResult> UpdateCommandAsync(
        UpdateAutoReplyCommandCommand command,
        CancellationToken cancellationToken);

    Task SaveSettingsAsync(AutoReplyRuntimeSettings settings, CancellationToken cancellationToken);
}
