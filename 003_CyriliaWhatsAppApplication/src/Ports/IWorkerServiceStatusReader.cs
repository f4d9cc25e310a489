using Cyrilia.WhatsApp.Application.Diagnostics;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Reads the native operating-system-service identities for the three official workers. Implementations must
/// return a not-configured state (not a guess) when the current host service controller cannot identify an exact service.</summary>
public interface IWorkerServiceStatusReader
{
    /// <summary>
    /// Reads the service status snapshot.
    /// </summary>
    Task<WorkerServiceStatusSnapshot> ReadStatusAsync(
        CancellationToken cancellationToken);
}
