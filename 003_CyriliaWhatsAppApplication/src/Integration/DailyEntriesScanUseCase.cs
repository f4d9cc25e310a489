/*
 * Runs one polling batch: reads rows from the source reader at the request's cursor, turns each
 * row into a prepared event, and hands it to the ingest store, which persists it and advances the
 * stored cursor in one call. Rows go through in batch order, one awaited call at a time.
 */
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.Integration;

/// <summary>
/// One polling iteration: read a source batch, persist each row through the insert-only + cursor
/// boundary, and return what happened so the caller knows whether to continue, idle, or back off.
/// </summary>
public sealed class DailyEntriesScanUseCase
{
    private readonly IDailyEntriesSourceReader _sourceReader;
    private readonly IBusinessEventIngestStore _ingestStore;

    public DailyEntriesScanUseCase(IDailyEntriesSourceReader sourceReader, IBusinessEventIngestStore ingestStore)
    {
        _sourceReader = sourceReader;
        _ingestStore = ingestStore;
    }

    public async Task<DailyEntriesScanResult> ExecuteAsync(DailyEntryReadRequest request, CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadBatchAsync(request, cancellationToken).ConfigureAwait(false);

        var inserted = 0;
        var duplicates = 0;
        // With an empty batch, the request's own cursor is returned, so the next call reads from
        // the same position.
        var cursor = request.Cursor;

        foreach (var row in rows)
        {
            // A cancel stops before the next row, after earlier rows have already gone through the
            // store.
            cancellationToken.ThrowIfCancellationRequested();

            var prepared = DailyEntryEventFactory.Create(row);
            var result = await _ingestStore.PersistAndAdvanceAsync(prepared, cancellationToken).ConfigureAwait(false);

            // A row not inserted counts as a duplicate, yet the cursor still moves past it.
            if (result.EventInserted)
                inserted++;
            else
                duplicates++;

            // The next cursor comes from what the store reports, not from the row itself.
            cursor = new DailyEntryCursor(result.StoredCursor.Number1, result.StoredCursor.Number2);
        }

        return new DailyEntriesScanResult(
            RowsInspected: rows.Count,
            InsertedCount: inserted,
            DuplicateCount: duplicates,
            NextCursor: cursor);
    }
}

/// <summary>
/// When the loop finishes, RowsInspected equals InsertedCount plus DuplicateCount.
/// </summary>
public sealed record DailyEntriesScanResult(
    int RowsInspected,
    int InsertedCount,
    int DuplicateCount,
    DailyEntryCursor NextCursor);
