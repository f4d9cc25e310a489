using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.Integration;

/// <summary>
/// Observes one page of a daily-entry source scope per call: the fast pass while new details stand
/// above its cursor (up to the source's current detail ceiling), otherwise the review pass over what
/// was seen before (up to its own ceiling). A page shorter than the batch completes its pass.
/// Returns false when another holder moved the cycle first.
/// </summary>
public sealed class DailyEntryObservationCycleUseCase(IDailyEntryObservationSource source, IDailyEntryObservationStore store)
{
    public async Task<bool> ExecuteAsync(DailyEntryReadRequest request, CancellationToken cancellationToken)
    {
        var boundary = await source.ReadBoundaryAsync(cancellationToken).ConfigureAwait(false);
        var scope = new DailyEntryObservationScope(boundary.SourceIdentity, request.SchemaFlavor, request.SourceVariant);
        var cycle = await store.LoadCycleAsync(scope, request.ScanFromBusinessDate, boundary.DetailCeiling, cancellationToken).ConfigureAwait(false);
        bool fast = cycle.FastCursor < boundary.DetailCeiling;
        long ceiling = fast ? boundary.DetailCeiling : cycle.ReviewCeiling;
        var rows = await source.ReadBatchAsync(request with
        {
            Cursor = new DailyEntryCursor(0, fast ? cycle.FastCursor : cycle.ReviewCursor),
            ScanFromBusinessDate = cycle.CoverageStart,
            ObservationMode = true,
            ObservationCeiling = ceiling
        }, cancellationToken).ConfigureAwait(false);
        return await store.SavePageAsync(cycle, rows, fast, rows.Count < request.BatchSize, ceiling, cancellationToken).ConfigureAwait(false);
    }
}
