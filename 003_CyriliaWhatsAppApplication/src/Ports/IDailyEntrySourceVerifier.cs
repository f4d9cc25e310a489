/*
 * Checks a snapshot string and returns a source check result asynchronously.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntrySourceVerifier
{
    Task<DailyEntrySourceCheck>
        VerifySnapshotAsync(string snapshot, CancellationToken ct);
}
