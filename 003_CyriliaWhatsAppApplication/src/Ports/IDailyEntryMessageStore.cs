/*
 * Persistence port for daily-entry message generation: load a bounded batch of pending contexts,
 * insert a draft with a bool outcome, and mark a business event by id.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntryMessageStore
{
    Task<IReadOnlyList<DailyEntryGenerationContext>> LoadPendingAsync(
        int batchSize,
        CancellationToken cancellationToken);

    Task<bool> InsertIfNewAsync(
        OutboundMessageDraft draft,
        CancellationToken cancellationToken);

    Task MarkEventGeneratedAsync(
        long businessEventId,
        CancellationToken cancellationToken);
}
