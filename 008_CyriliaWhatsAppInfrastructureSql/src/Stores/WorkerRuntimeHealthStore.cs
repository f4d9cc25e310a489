/*
 * Stores and reads worker heartbeats in dbo.WorkerHeartbeat, keyed by service name and instance
 * id. PublishHeartbeatAsync creates or refreshes the instance's row and MarkStoppedAsync stamps
 * its stop time. ReadLatestAsync asks a stored procedure for one snapshot of a service. Every
 * timestamp is taken from the database clock (SYSUTCDATETIME), not the caller's, so all workers
 * are measured against one clock.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// One dbo.WorkerHeartbeat row per worker instance. ReadLatestAsync gives null when the service
/// never beat; the health evaluator takes that as no heartbeat.
/// </summary>
public sealed class WorkerRuntimeHealthStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IWorkerRuntimeHealthStore
{
    /// <summary>
    /// Updates first and inserts only when no row matched. A later beat refreshes only
    /// LastHeartbeatUtc and clears StoppedUtc, so an instance that stopped and beats again counts
    /// as running. Machine, process, version and StartedUtc are written only by the insert on the
    /// first beat.
    /// </summary>
    public Task PublishHeartbeatAsync(WorkerHeartbeatIdentity identity, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.WorkerHeartbeat SET LastHeartbeatUtc = SYSUTCDATETIME(), StoppedUtc = NULL
WHERE ServiceName = @Service AND InstanceId = @Instance;
IF @@ROWCOUNT = 0
    INSERT dbo.WorkerHeartbeat(ServiceName, InstanceId, MachineName, ProcessId, ApplicationVersion, StartedUtc, LastHeartbeatUtc)
    VALUES(@Service, @Instance, @Machine, @Process, @Version, SYSUTCDATETIME(), SYSUTCDATETIME());
""", cancellationToken,
            ("Service", DbType.String, identity.ServiceName),
            ("Instance", DbType.Guid, identity.InstanceId),
            ("Machine", DbType.String, identity.MachineName),
            ("Process", DbType.Int32, identity.ProcessId),
            ("Version", DbType.String, identity.ApplicationVersion));

    /// <summary>
    /// If the instance never beat, no row matches and nothing changes.
    /// </summary>
    public Task MarkStoppedAsync(string serviceName, Guid instanceId, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect,
            "UPDATE dbo.WorkerHeartbeat SET StoppedUtc = SYSUTCDATETIME() WHERE ServiceName = @Service AND InstanceId = @Instance;",
            cancellationToken, ("Service", DbType.String, serviceName), ("Instance", DbType.Guid, instanceId));

    /// <summary>
    /// Only the first row the procedure returns is used, or null if it returns none. DatabaseUtc is
    /// the database's current time, so heartbeat age can be measured without the local clock.
    /// </summary>
    public async Task<WorkerHeartbeatSnapshot> ReadLatestAsync(string serviceName, CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, "EXEC dbo.WorkerDiagnostics_GetLatest @Service;",
            r => new WorkerHeartbeatSnapshot(
                r.Str("ServiceName")!,
                r.Guid("InstanceId")!.Value,
                r.Str("MachineName")!,
                r.Int("ProcessId")!.Value,
                r.Str("ApplicationVersion")!,
                r.Utc("StartedUtc")!.Value,
                r.Utc("LastHeartbeatUtc")!.Value,
                r.Utc("StoppedUtc"),
                r.Utc("DatabaseUtc")!.Value),
            cancellationToken, ("Service", DbType.String, serviceName)).ConfigureAwait(false)).FirstOrDefault()!;
}
