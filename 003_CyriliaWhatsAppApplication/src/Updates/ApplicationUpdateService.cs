/*
 * Declares the update workflow contract: a service that exposes the current snapshot, raises
 * StateChanged, and offers check, offline-bundle import, database preparation, download and
 * apply-and-restart steps, each returning a snapshot. Backup and migration run behind their own
 * interfaces, and the stage enum and snapshot record carry progress to callers.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Updates;

public interface IProductDatabaseBackupService
{
    Task<ProductDatabaseBackupResult> CreateVerifiedBackupAsync(
        string reason,
        CancellationToken cancellationToken);
}

public interface IProductDatabaseMigrationOrchestrator
{
    Task<ProductDatabaseMigrationResult> ExecuteAsync(
        ProductDatabaseMigrationRequest request,
        CancellationToken cancellationToken);
}

public interface IApplicationUpdateService
{
    ApplicationUpdateSnapshot Current { get; }
    event EventHandler<ApplicationUpdateSnapshot>? StateChanged;

    /// <summary>
    /// Each step returns the resulting snapshot, so callers can use either the return value or
    /// Current.
    /// </summary>
    Task<ApplicationUpdateSnapshot> CheckAsync(CancellationToken cancellationToken);
    Task<ApplicationUpdateSnapshot> UseOfflineBundleAsync(string bundlePath, CancellationToken cancellationToken);
    Task<ApplicationUpdateSnapshot> PrepareDatabaseAsync(CancellationToken cancellationToken);
    Task<ApplicationUpdateSnapshot> DownloadAsync(CancellationToken cancellationToken);
    Task<ApplicationUpdateSnapshot> ApplyAndRestartAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Disabled is 0, the default value of this enum.
/// </summary>
public enum ApplicationUpdateStage
{
    Disabled,
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToRestart,
    NotInstalled,
    Error,
    CompatibilityBlocked,
    DatabaseMigrationRequired,
    DatabaseMigrationPreparing,
    DatabaseMigrating,
    VerifyingPackage,
    ImportingOfflineBundle,
    Recovering,
    MaintenanceRequired
}

/// <summary>
/// Being a record, two snapshots with equal fields compare equal; the Can flags are plain booleans
/// and nothing here clamps DownloadProgress to a range.
/// </summary>
public sealed record ApplicationUpdateSnapshot(
    ApplicationUpdateStage Stage,
    string? CurrentVersion,
    string? AvailableVersion,
    string Message,
    bool CanCheck,
    bool CanDownload,
    bool CanApply,
    int? CurrentProductSchema,
    int? MinProductSchema,
    int? TargetProductSchema,
    int DownloadProgress,
    string Source,
    string? Channel,
    string? RuntimeLane);
