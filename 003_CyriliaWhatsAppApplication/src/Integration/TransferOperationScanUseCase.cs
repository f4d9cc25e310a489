/*
 * Reads one batch of transfer-operation rows, turns each into a business event, and persists them
 * one by one through an ingest store that also advances a stored cursor. It counts inserted versus
 * duplicate events and returns the cursor from the last stored result so the next scan can resume
 * there.
 */
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record TransferOperationReadRequest(
    TransferSourceOperation Operation,
    ExchangeSchemaFlavor SchemaFlavor,
    long CursorTransferId,
    DateTime ScanFromBusinessDate,
    IReadOnlyList<long> EnabledAccountIds,
    bool ScanAllDocuments,
    IReadOnlyList<string> AllowedDocumentNames,
    int BatchSize,
    bool UseIncomingCurrencyInExchange,
    string? DocumentReference = null,
    ManualTransferQuery? Manual = null);

public sealed class TransferOperationScanUseCase(
    ITransferOperationSourceReader sourceReader,
    IBusinessEventIngestStore ingestStore)
{
    public async Task<TransferOperationScanResult> ExecuteAsync(
        TransferOperationReadRequest request,
        CancellationToken cancellationToken)
    {
        var rows = await sourceReader.ReadBatchAsync(request, cancellationToken).ConfigureAwait(false);

        var inserted = 0;
        var duplicates = 0;
        // Seeded from the request, so an empty batch returns the incoming cursor unchanged.
        var latestCursor = request.CursorTransferId;

        foreach (var row in rows)
        {
            var result = await ingestStore.PersistAndAdvanceAsync(
                    TransferOperationEventFactory.Create(row),
                    cancellationToken)
                .ConfigureAwait(false);

            // Any result not flagged as inserted is counted as a duplicate.
            if (result.EventInserted)
                inserted++;
            else
                duplicates++;

            // Taken from the store's result rather than the row.
            latestCursor = result.StoredCursor.Number1;
        }

        // RowsRead equals inserted plus duplicates.
        return new TransferOperationScanResult(rows.Count, inserted, duplicates, latestCursor);
    }
}

public sealed record TransferOperationScanResult(
    int RowsRead,
    int EventsInserted,
    int DuplicateEvents,
    long CursorTransferId);
