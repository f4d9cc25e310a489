/*
 * Reads one batch of daily-entry candidates described by a read request object.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntriesSourceReader
{
    Task<IReadOnlyList<DailyEntryCandidate>> ReadBatchAsync(
        DailyEntryReadRequest request,
        CancellationToken cancellationToken);
}
