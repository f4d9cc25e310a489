/*
 * Classifies a worker service's health from its reported service status and a heartbeat record
 * read from a store. Evaluate checks the thresholds and maps not-installed, stopped and pending
 * statuses directly. Every other status goes to EvaluateLiveState, which weighs store availability
 * and heartbeat age. The chosen state is returned together with all inputs in a monitoring
 * snapshot.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Diagnostics;

public static class WorkerHealthEvaluator
{
    public static WorkerMonitoringSnapshot Evaluate(
        WorkerServiceStatusSnapshot service,
        WorkerHeartbeatSnapshot heartbeat,
        bool heartbeatStoreAvailable,
        DateTime observedUtc,
        TimeSpan degradedAfter,
        TimeSpan unresponsiveAfter,
        string heartbeatFailureCode = null)
    {
        // Thresholds must be positive and strictly increasing, so degraded 30s with unresponsive
        // 30s throws.
        if (degradedAfter <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(degradedAfter));
        if (unresponsiveAfter <= degradedAfter)
            throw new ArgumentOutOfRangeException(nameof(unresponsiveAfter));

        // Pending statuses return Transitioning without reading the heartbeat.
        var state = service.Status switch
        {
            WorkerServiceStatus.NotInstalled => WorkerHealthState.NotInstalled,
            WorkerServiceStatus.Stopped => WorkerHealthState.Stopped,
            WorkerServiceStatus.StartPending or WorkerServiceStatus.StopPending or WorkerServiceStatus.PausePending or WorkerServiceStatus.ContinuePending => WorkerHealthState.Transitioning,
            _ => EvaluateLiveState(service.Status, heartbeat, heartbeatStoreAvailable, observedUtc, degradedAfter, unresponsiveAfter)
        };
        return new WorkerMonitoringSnapshot(state, service, heartbeat, heartbeatStoreAvailable, observedUtc, heartbeatFailureCode);
    }

    private static WorkerHealthState EvaluateLiveState(
        WorkerServiceStatus serviceStatus,
        WorkerHeartbeatSnapshot heartbeat,
        bool heartbeatStoreAvailable,
        DateTime observedUtc,
        TimeSpan degradedAfter,
        TimeSpan unresponsiveAfter)
    {
        // Only a Running service turns a missing store or heartbeat into a failure state; other
        // statuses give Unknown.
        if (!heartbeatStoreAvailable)
            return serviceStatus == WorkerServiceStatus.Running ? WorkerHealthState.DatabaseUnavailable : WorkerHealthState.Unknown;
        if (heartbeat is null || heartbeat.StoppedUtc is not null)
            return serviceStatus == WorkerServiceStatus.Running ? WorkerHealthState.Unresponsive : WorkerHealthState.Unknown;

        // Non-UTC kinds are relabelled as UTC without conversion, so both stamps are compared as
        // stored.
        var databaseUtc = heartbeat.DatabaseUtc.Kind == DateTimeKind.Utc ? heartbeat.DatabaseUtc : DateTime.SpecifyKind(heartbeat.DatabaseUtc, DateTimeKind.Utc);
        var heartbeatUtc = heartbeat.LastHeartbeatUtc.Kind == DateTimeKind.Utc ? heartbeat.LastHeartbeatUtc : DateTime.SpecifyKind(heartbeat.LastHeartbeatUtc, DateTimeKind.Utc);
        // Age is measured against the database's clock rather than observedUtc, and negative ages
        // clamp to zero.
        var elapsed = databaseUtc - heartbeatUtc;
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;
        // With degraded 30s and unresponsive 120s, an age of 45s gives Degraded, exactly 120s
        // still gives Degraded, and 121s gives Unresponsive.
        if (elapsed > unresponsiveAfter)
            return WorkerHealthState.Unresponsive;
        if (elapsed > degradedAfter || serviceStatus != WorkerServiceStatus.Running)
            return WorkerHealthState.Degraded;
        return WorkerHealthState.Healthy;
    }
}
