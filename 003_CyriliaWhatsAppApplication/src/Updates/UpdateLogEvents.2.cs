/*
 * Defines the logging event ids for the update flow so its log entries can be filtered by id. Ids
 * 4200–4206 cover stage changes, failures, apply requests, recovery, maintenance and worker state.
 * Ids 4210–4216 cover backup and database migration steps, leaving 4207–4209 unassigned.
 */
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Application.Updates;

public static class UpdateLogEvents
{
    /// <summary>
    /// Each event name comes from nameof, so renaming a field also changes the name written to
    /// logs.
    /// </summary>
    public static readonly EventId StageChanged = new(4200, nameof(StageChanged));
    public static readonly EventId OperationFailed = new(4201, nameof(OperationFailed));
    public static readonly EventId ApplyRequested = new(4202, nameof(ApplyRequested));
    public static readonly EventId RecoveryDetected = new(4203, nameof(RecoveryDetected));
    public static readonly EventId RecoveryCompleted = new(4204, nameof(RecoveryCompleted));
    public static readonly EventId MaintenanceRequired = new(4205, nameof(MaintenanceRequired));
    public static readonly EventId WorkerStateChanged = new(4206, nameof(WorkerStateChanged));
    /// <summary>
    /// Backup and migration events begin a separate block at 4210, apart from the general lifecycle
    /// ids.
    /// </summary>
    public static readonly EventId BackupStarted = new(4210, nameof(BackupStarted));
    public static readonly EventId BackupVerified = new(4211, nameof(BackupVerified));
    public static readonly EventId MigrationStarted = new(4212, nameof(MigrationStarted));
    public static readonly EventId MigrationLockAcquired = new(4213, nameof(MigrationLockAcquired));
    public static readonly EventId MigrationRetry = new(4214, nameof(MigrationRetry));
    public static readonly EventId MigrationCompleted = new(4215, nameof(MigrationCompleted));
    public static readonly EventId MigrationFailed = new(4216, nameof(MigrationFailed));
}
