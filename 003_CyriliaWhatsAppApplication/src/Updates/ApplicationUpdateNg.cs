/*
 * Declares the enums and contracts used when updating the product: how the database is backed up,
 * the worker service's state, the compatibility verdict for an update, and interfaces to read
 * schema state, run a migration bundle, and stop or start the worker.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Updates;

public enum ProductDatabaseBackupMode
{
    Required,
    External,
    None,
    /// <summary>
    /// These aliases share values with Required and None, so they compare equal and Enum.ToString
    /// may print either name.
    /// </summary>
    ApplicationManaged = Required,
    Disabled = None
}

public enum WorkerServiceState
{
    NotInstalled,
    Stopped,
    Running,
    StartPending,
    StopPending,
    Other,
    Transitional,
    Error,
    /// <summary>
    /// Unknown is the same value as Other, not a separate state.
    /// </summary>
    Unknown = Other
}

public enum UpdateCompatibilityDisposition
{
    Safe,
    DatabaseMigrationRequired,
    BlockedSchemaTooOld,
    BlockedUnsafeDowngrade
}

public interface IProductSchemaStateProvider
{
    Task<ProductSchemaState> ReadAsync(CancellationToken cancellationToken);
}

public interface IProductMigrationRunner
{
    Task<(int, int)> ExecuteBundleAsync(
        string migrationBundlePath,
        int expectedCurrentSchema,
        int targetSchema,
        CancellationToken cancellationToken);
}

public interface IWorkerServiceController
{
    Task<WorkerServiceState> ReadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Stop and start take both a timeout and a cancellation token.
    /// </summary>
    Task StopAsync(TimeSpan timeout, CancellationToken cancellationToken);
    Task StartAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
