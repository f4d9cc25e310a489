/*
 * Contracts for generating daily-entry messages in claimed batches. A caller claims up to a batch
 * size of contexts, then finishes each one either by completing it with its outbound drafts or by
 * deferring it with a reason, and the lease store renews the generation for a context. Each of
 * these calls returns a bool that the caller has to check.
 */
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.Messaging;

public interface IDailyEntryGenerationLeaseStore
{
    Task<bool> RenewGenerationAsync(
        DailyEntryGenerationContext context,
        CancellationToken cancellationToken);
}

public interface IDailyEntryGenerationStore : IDailyEntryMessageStore
{
    public Task<IReadOnlyList<DailyEntryGenerationContext>> ClaimGenerationAsync(
        int batchSize,
        CancellationToken ct);

    public Task<bool> CompleteGenerationAsync(
        DailyEntryGenerationContext context,
        IReadOnlyList<OutboundMessageDraft> drafts,
        CancellationToken ct);

    public Task<bool> DeferGenerationAsync(
        DailyEntryGenerationContext context,
        string reason,
        CancellationToken ct);
}
