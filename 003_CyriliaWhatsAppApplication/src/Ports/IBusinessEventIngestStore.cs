/*
 * Port that persists a prepared business event and advances ingestion in one call, returning an
 * IngestResult.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IBusinessEventIngestStore
{
    Task<IngestResult> PersistAndAdvanceAsync(
        PreparedBusinessEvent businessEvent,
        CancellationToken cancellationToken);
}
