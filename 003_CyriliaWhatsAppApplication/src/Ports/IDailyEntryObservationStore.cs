/*
 * Store for daily-entry observation cycles. A cycle is loaded by scope, coverage start and
 * ceiling. Pages of candidate rows are then saved against that cycle with fast and completed
 * flags, and the same kind of ceiling value is passed again.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntryObservationStore
{
    Task<DailyEntryObservationCycle> LoadCycleAsync(
        DailyEntryObservationScope scope,
        DateTime coverageStart,
        long ceiling,
        CancellationToken ct);

    /// <summary>CAS advance: returns false when another holder changed exchange or ceiling.</summary>
    Task<bool> SavePageAsync(
        DailyEntryObservationCycle cycle,
        IReadOnlyList<DailyEntryCandidate> rows,
        bool fast,
        bool completed,
        long ceiling,
        CancellationToken ct);
}
