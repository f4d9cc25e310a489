/*
 * Combines a worker service's reported status with its latest heartbeat record to classify the
 * worker's health. Evaluate maps not-installed, stopped and pending statuses directly and hands
 * every other status to EvaluateLiveState. That method checks whether the heartbeat store is
 * available, whether an open heartbeat exists, and how stale it is. The result is returned with
 * its inputs in a WorkerMonitoringSnapshot.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Diagnostics;

public sealed record WorkerHeartbeatIdentity(
    string ServiceName,
    Guid InstanceId,
    string MachineName,
    int ProcessId,
    string ApplicationVersion);

/// <summary>
/// Staleness is measured against DatabaseUtc rather than the caller's observedUtc.
/// </summary>
public sealed record WorkerHeartbeatSnapshot(
    string ServiceName,
    Guid InstanceId,
    string MachineName,
    int ProcessId,
    string ApplicationVersion,
    DateTime StartedUtc,
    DateTime LastHeartbeatUtc,
    DateTime? StoppedUtc,
    DateTime DatabaseUtc);

public sealed record WorkerServiceStatusSnapshot(
    string ServiceName,
    WorkerServiceStatus Status,
    DateTime ObservedUtc,
    string? FailureCode = null);

public sealed record WorkerMonitoringSnapshot(
    WorkerHealthState Health,
    WorkerServiceStatusSnapshot Service,
    WorkerHeartbeatSnapshot? Heartbeat,
    bool HeartbeatStoreAvailable,
    DateTime ObservedUtc,
    string? HeartbeatFailureCode = null);

public static class WorkerHealthEvaluator
{
    public static WorkerMonitoringSnapshot Evaluate(
        WorkerServiceStatusSnapshot service,
        WorkerHeartbeatSnapshot? heartbeat,
        bool heartbeatStoreAvailable,
        DateTime observedUtc,
        TimeSpan degradedAfter,
        TimeSpan unresponsiveAfter,
        string? heartbeatFailureCode = null)
    {
        // Thresholds must be positive and strictly increasing, so an ageing heartbeat reaches
        // Degraded before Unresponsive.
        if (degradedAfter <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(degradedAfter));
        if (unresponsiveAfter <= degradedAfter) throw new ArgumentOutOfRangeException(nameof(unresponsiveAfter));

        // Pending states return Transitioning without consulting the heartbeat.
        var health = service.Status switch
        {
            WorkerServiceStatus.NotInstalled => WorkerHealthState.NotInstalled,
            WorkerServiceStatus.Stopped => WorkerHealthState.Stopped,
            WorkerServiceStatus.StartPending or WorkerServiceStatus.StopPending
                or WorkerServiceStatus.PausePending or WorkerServiceStatus.ContinuePending
                => WorkerHealthState.Transitioning,
            _ => EvaluateLiveState(service.Status, heartbeat, heartbeatStoreAvailable,
                observedUtc, degradedAfter, unresponsiveAfter)
        };

        return new WorkerMonitoringSnapshot(
            health,
            service,
            heartbeat,
            heartbeatStoreAvailable,
            observedUtc,
            heartbeatFailureCode);
    }

    private static WorkerHealthState EvaluateLiveState(
        WorkerServiceStatus serviceStatus,
        WorkerHeartbeatSnapshot? heartbeat,
        bool heartbeatStoreAvailable,
        DateTime observedUtc,
        TimeSpan degradedAfter,
        TimeSpan unresponsiveAfter)
    {
        // Without the store, a Running service is reported as a database problem, and other live
        // statuses cannot be judged.
        if (!heartbeatStoreAvailable)
        {
            return serviceStatus == WorkerServiceStatus.Running
                ? WorkerHealthState.DatabaseUnavailable
                : WorkerHealthState.Unknown;
        }

        // A missing heartbeat, or one marked stopped, means a Running service is not reporting.
        if (heartbeat is null || heartbeat.StoppedUtc is not null)
        {
            return serviceStatus == WorkerServiceStatus.Running
                ? WorkerHealthState.Unresponsive
                : WorkerHealthState.Unknown;
        }

        // Values of another kind are relabelled as UTC without shifting the clock value.
        var databaseNow = heartbeat.DatabaseUtc.Kind == DateTimeKind.Utc
            ? heartbeat.DatabaseUtc
            : DateTime.SpecifyKind(heartbeat.DatabaseUtc, DateTimeKind.Utc);
        var last = heartbeat.LastHeartbeatUtc.Kind == DateTimeKind.Utc
            ? heartbeat.LastHeartbeatUtc
            : DateTime.SpecifyKind(heartbeat.LastHeartbeatUtc, DateTimeKind.Utc);
        var age = databaseNow - last;
        // A heartbeat stamped ahead of the database clock counts as zero age.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;

        // With thresholds of 30s and 120s, a 150s age gives Unresponsive and 45s gives Degraded. A
        // 10s age gives Healthy only when the service is Running.
        if (age > unresponsiveAfter) return WorkerHealthState.Unresponsive;
        return age > degradedAfter || serviceStatus != WorkerServiceStatus.Running
            ? WorkerHealthState.Degraded
            : WorkerHealthState.Healthy;
    }
}
