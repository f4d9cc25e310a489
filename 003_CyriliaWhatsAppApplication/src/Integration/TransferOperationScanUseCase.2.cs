/*
 * Reads one batch of transfers for a request, builds an event from each and passes them one at a
 * time, in batch order, to the ingest store. It returns counts of inserted and non-inserted events
 * and the final cursor.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

using Cyrilia.WhatsApp.Application.Ports;

public sealed class TransferOperationScanUseCase(
    ITransferOperationSourceReader sourceReader,
    IBusinessEventIngestStore ingestStore
)
{
    private readonly ITransferOperationSourceReader _sourceReader = sourceReader;
    private readonly IBusinessEventIngestStore _ingestStore = ingestStore;

    public async Task<TransferOperationScanResult> ExecuteAsync(
        TransferOperationReadRequest request,
        CancellationToken cancellationToken
    )
    {
        var transfers = await _sourceReader
            .ReadBatchAsync(request, cancellationToken)
            .ConfigureAwait(false);
        var inserted = 0;
        var duplicates = 0;
        // An empty batch skips the loop, so the request's own cursor comes back unchanged.
        var lastCursor = request.CursorTransferId;

        foreach (var transfer in transfers)
        {
            var result = await _ingestStore
                .PersistAndAdvanceAsync(
                    TransferOperationEventFactory.Create(transfer),
                    cancellationToken
                )
                .ConfigureAwait(false);
            // Any result not flagged as inserted is counted as a duplicate.
            if (result.EventInserted)
                inserted++;
            else
                duplicates++;
            // Each result overwrites the cursor, so the last transfer's stored cursor is the one
            // returned.
            lastCursor = result.StoredCursor.Number1;
        }

        return new TransferOperationScanResult(
            transfers.Count,
            inserted,
            duplicates,
            lastCursor
        );
    }
}
