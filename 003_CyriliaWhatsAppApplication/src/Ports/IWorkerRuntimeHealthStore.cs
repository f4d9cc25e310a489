using Cyrilia.WhatsApp.Application.Diagnostics;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Durable worker-liveness port. Producers update a local heartbeat row; dashboard readers must
/// use WorkerDiagnostics_GetLatest, which applies the stale-threshold decision atomically.</summary>
public interface IWorkerRuntimeHealthStore
{
    /// <summary>
    /// Updates the heartbeat row of this worker instance.
    /// </summary>
    Task PublishHeartbeatAsync(
        WorkerHeartbeatIdentity identity,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marks one instance as stopped, so it is not shown as stale.
    /// </summary>
    Task MarkStoppedAsync(
        string serviceName,
        Guid instanceId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reads the latest heartbeat for the service.
    /// </summary>
    Task<WorkerHeartbeatSnapshot> ReadLatestAsync(
        string serviceName,
        CancellationToken cancellationToken);
}
