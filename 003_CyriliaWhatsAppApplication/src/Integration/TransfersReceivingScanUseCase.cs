/*
 * Reads one batch of transfer-receiving rows, turns each into an event and persists it through the
 * ingest store, counting inserts and duplicates and carrying forward the cursor the store reports.
 * For an unfiltered Companies scan over enabled accounts with a review store present, it also
 * loads a review cycle and re-reads a bounded range of older transfer ids. Those reviewed rows are
 * persisted against the main cursor, and the cycle is then advanced with the highest id seen and a
 * completion flag.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed class TransfersReceivingScanUseCase
{
    private readonly ITransfersReceivingSourceReader sourceReader;
    private readonly IBusinessEventIngestStore ingestStore;
    /// <summary>
    /// Optional; when null the review pass never runs.
    /// </summary>
    private readonly ITransferReviewStore? reviewStore;

    public TransfersReceivingScanUseCase(
        ITransfersReceivingSourceReader sourceReader,
        IBusinessEventIngestStore ingestStore,
        ITransferReviewStore? reviewStore = null)
    {
        this.sourceReader = sourceReader;
        this.ingestStore = ingestStore;
        this.reviewStore = reviewStore;
    }

    public async Task<TransfersReceivingScanResult> ExecuteAsync(
        TransferReceivingReadRequest request,
        CancellationToken cancellationToken)
    {
        var rows = await sourceReader
            .ReadBatchAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // Cursor starts at the request's value, so an empty batch returns it unchanged.
        var inserted = 0; var duplicates = 0; var cursor = request.CursorTransferId;
        TransferReviewCycle? review = null;
        // Falls back to the first row's identity; with neither, it stays null and the review
        // branch throws.
        var sourceIdentity = request.SourceIdentity ?? rows.FirstOrDefault()?.SourceIdentity;
        // Built from the enum's numeric value, not its name, and later compared exactly against
        // each reviewed row's variant.
        var sourceVariant = "TransfersReceiving:" + ((byte)request.SchemaFlavor);
        if (reviewStore is not null && request.SchemaFlavor == ExchangeSchemaFlavor.Companies
            && request.EnabledAccountIds.Count > 0 && request.DocumentReference is null && request.Manual is null)
        {
            if (string.IsNullOrWhiteSpace(sourceIdentity))
                throw new InvalidOperationException("Transfer review requires a verified source identity.");
            review = await reviewStore
                .LoadAsync(sourceIdentity, sourceVariant, cursor, request.ScanFromBusinessDate, cancellationToken)
                .ConfigureAwait(false);
        }
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var prepared = TransferReceivingEventFactory.Create(row);
            var result = await ingestStore.PersistAndAdvanceAsync(prepared, cancellationToken).ConfigureAwait(false);
            if (result.EventInserted) inserted++; else duplicates++;
            // Taken from what the store reports rather than from the row itself.
            cursor = result.StoredCursor.Number1;
        }
        if (review is not null)
        {
            IReadOnlyList<TransferReceivingCandidate> reviewedRows;
            // A cursor at or past the ceiling means the range is exhausted, so no read is made.
            if (review.Cursor >= review.Ceiling)
                reviewedRows = Array.Empty<TransferReceivingCandidate>();
            else
                reviewedRows = await sourceReader.ReadBatchAsync(request with
                {
                    CursorTransferId = review.Cursor,
                    ReviewCeiling = review.Ceiling,
                    ScanFromBusinessDate = review.CoverageStart,
                    SourceIdentity = sourceIdentity
                }, cancellationToken).ConfigureAwait(false);
            var after = review.Cursor;
            foreach (var row in reviewedRows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reviewed rows must lie in (Cursor, Ceiling] and match identity and variant; a
                // stray row throws after earlier rows were already persisted.
                if (row.TransferId <= review.Cursor || row.TransferId > review.Ceiling
                    || !string.Equals(row.SourceIdentity, sourceIdentity, StringComparison.Ordinal)
                    || !string.Equals(row.SourceVariant, sourceVariant, StringComparison.Ordinal))
                    throw new InvalidOperationException("Transfer review returned a row outside its source scope.");
                // Pins the event to the main cursor, so persisting an older reviewed row does not
                // pull the stored cursor back to its id.
                var prepared = TransferReceivingEventFactory.Create(row) with { Cursor = new SourceCursorPosition(cursor, 0) };
                var result = await ingestStore.PersistAndAdvanceAsync(prepared, cancellationToken).ConfigureAwait(false);
                if (result.EventInserted) inserted++; else duplicates++;
                cursor = result.StoredCursor.Number1;
                after = Math.Max(after, row.TransferId);
            }
            // The cycle is complete when the read came back short or reached the ceiling, e.g.
            // BatchSize 100 with 40 rows returned. The null-forgiving operator holds because the
            // review cycle is only loaded when the review store is non-null.
            await reviewStore!.AdvanceAsync(
                review,
                after,
                reviewedRows.Count < request.BatchSize || after >= review.Ceiling,
                cursor,
                cancellationToken).ConfigureAwait(false);
        }
        // RowsRead counts only the main batch, while the insert and duplicate totals include
        // reviewed rows.
        return new TransfersReceivingScanResult(rows.Count, inserted, duplicates, cursor);
    }
}

public sealed record TransfersReceivingScanResult(
    int RowsRead,
    int EventsInserted,
    int DuplicateEvents,
    long CursorTransferId);
