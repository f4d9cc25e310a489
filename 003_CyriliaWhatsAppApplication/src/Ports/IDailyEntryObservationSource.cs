/*
 * Extends the daily-entries source reader with an asynchronous read of the source boundary.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntryObservationSource : IDailyEntriesSourceReader
{
    Task<DailyEntrySourceBoundary> ReadBoundaryAsync(CancellationToken ct);
}
