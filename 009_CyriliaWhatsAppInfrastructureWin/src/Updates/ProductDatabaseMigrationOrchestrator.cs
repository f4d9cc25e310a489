/*
 * Runs a Product database schema upgrade from a zipped bundle of SQL scripts while the worker
 * service is held stopped. ExecuteAsync first checks the backup policy, the bundle and the
 * recorded schema version, all before the worker is touched. It then stops a running, transitional
 * or failed worker, takes a backup when the policy is ApplicationManaged, and retries the
 * migration runner while it reports active queue leases. On success the worker is started again
 * only if it had been running and the request asks for it; any failure inside the main block is
 * logged and rethrown with the worker left stopped.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public sealed class ProductDatabaseMigrationOrchestrator : IProductDatabaseMigrationOrchestrator
{
    /// <summary>
    /// Time limit passed to each worker stop or start call.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Total time the migration loop keeps retrying while queue leases are active; with the
    /// one-second pause between attempts this allows roughly ninety attempts, fewer when each
    /// attempt itself takes time.
    /// </summary>
    private static readonly TimeSpan QuiescenceTimeout = TimeSpan.FromSeconds(90);

    private readonly IProductSchemaStateProvider                    _schemaStateProvider;
    private readonly IProductMigrationRunner                        _migrationRunner;
    private readonly IWorkerServiceController                       _workerServiceController;
    /// <summary>
    /// Null is acceptable only with External backup mode; ExecuteAsync rejects ApplicationManaged
    /// mode when no service was supplied.
    /// </summary>
    private readonly IProductDatabaseBackupService?                 _backupService;
    private readonly ProductDatabaseBackupMode                      _backupMode;
    private readonly ILogger<ProductDatabaseMigrationOrchestrator>  _logger;

    public ProductDatabaseMigrationOrchestrator(
        IProductSchemaStateProvider schemaStateProvider,
        IProductMigrationRunner migrationRunner,
        IWorkerServiceController workerServiceController,
        IProductDatabaseBackupService? backupService = null,
        ILogger<ProductDatabaseMigrationOrchestrator>? logger = null,
        ProductDatabaseBackupMode backupMode = ProductDatabaseBackupMode.ApplicationManaged)
    {
        _schemaStateProvider = schemaStateProvider;
        _migrationRunner = migrationRunner;
        _workerServiceController = workerServiceController;
        _backupService = backupService;
        _backupMode = backupMode;
        // A missing logger falls back to a no-op logger, so later log calls need no null checks.
        _logger = logger ?? NullLogger<ProductDatabaseMigrationOrchestrator>.Instance;
    }

    public async Task<ProductDatabaseMigrationResult> ExecuteAsync(
        ProductDatabaseMigrationRequest request,
        CancellationToken cancellationToken)
    {
        Guard.NotNull(request, nameof(request));

        // Rejects any enum value outside the two known policies, including integers cast to the
        // enum, so an unrecognized policy cannot silently skip the backup.
        if (_backupMode is not (ProductDatabaseBackupMode.ApplicationManaged or ProductDatabaseBackupMode.External))
            throw new InvalidOperationException("Unknown Product DB backup policy. Database upgrade was blocked.");

        if (_backupMode == ProductDatabaseBackupMode.ApplicationManaged && _backupService is null)
            throw new InvalidOperationException(
                "Required Product DB backup service is unavailable. Database upgrade was blocked.");

        if (string.IsNullOrWhiteSpace(request.MigrationBundlePath) || !System.IO.File.Exists(request.MigrationBundlePath))
            throw new InvalidOperationException("Product DB migration bundle was not found.");

        // The bundle is opened here only to confirm it is a readable zip with at least one entry
        // ending in .sql, compared case-insensitively; the runner later receives the path, and
        // this archive is disposed at the end of the block.
        using (var archive = System.IO.Compression.ZipFile.OpenRead(request.MigrationBundlePath))
        {
            if (!archive.Entries.Any(entry => entry.FullName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Migration bundle contains no SQL scripts.");
        }

        var schemaBefore = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        // The live schema version must equal the one the request expects, so an upgrade planned
        // against a stale reading stops before anything changes; the target must then be strictly
        // greater, e.g. current 7 with target 7 is rejected.
        if (schemaBefore.CurrentVersion != request.CurrentProductSchema)
        {
            throw new InvalidOperationException(
                $"Product DB schema changed before migration orchestration. Expected={request.CurrentProductSchema}, Actual={schemaBefore.CurrentVersion}.");
        }

        if (request.TargetProductSchema <= schemaBefore.CurrentVersion)
            throw new InvalidOperationException("Database migration orchestration requires a newer target schema.");

        // Attaches the operation name and versions to every log entry written until the method
        // returns.
        using var scope = _logger.BeginScope(new Dictionary<string, object?>
        {
            ["OperationName"] = "Update.ProductDatabaseMigration",
            ["TargetApplicationVersion"] = request.TargetApplicationVersion,
            ["SchemaBefore"] = request.CurrentProductSchema,
            ["TargetSchema"] = request.TargetProductSchema
        });
        var workerState = await _workerServiceController.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Only the listed states are accepted; any other value read from the controller blocks the
        // upgrade before the worker is stopped.
        if (workerState is not
            (WorkerServiceState.NotInstalled or
             WorkerServiceState.Running or
             WorkerServiceState.Stopped or
             WorkerServiceState.Transitional or
             WorkerServiceState.Error))
        {
            throw new InvalidOperationException(
                "Worker state could not be verified. Database upgrade was blocked.");
        }

        // A worker found in Error is stopped but not counted as running, so it is never restarted
        // here; Stopped and NotInstalled are left untouched.
        var workerWasRunning = workerState is WorkerServiceState.Running or WorkerServiceState.Transitional;
        if (workerWasRunning || workerState == WorkerServiceState.Error)
        {
            // The stop happens before the try block, so a stop failure propagates without the
            // failure log below.
            await _workerServiceController.StopAsync(ServiceTimeout, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(UpdateLogEvents.WorkerStateChanged, "Worker stopped for Product database migration.");
        }

        try
        {
            ProductDatabaseBackupResult? backup = null;
            // External mode creates no backup, so the result's backup path is null.
            if (_backupMode == ProductDatabaseBackupMode.External)
            {
                _logger.LogWarning(
                    "Product DB backup policy is External. Backups are managed outside Cyrilia and are not verified by this upgrade; no application backup will be created.");
            }
            else
            {
                // Only reached in ApplicationManaged mode, where the earlier check guarantees the
                // service is non-null.
                backup = await _backupService!.CreateVerifiedBackupAsync(
                    $"Before update {request.TargetApplicationVersion}: schema {request.CurrentProductSchema} to {request.TargetProductSchema}",
                    cancellationToken).ConfigureAwait(false);
            }

            var deadline = DateTime.UtcNow + QuiescenceTimeout;
            Exception? last = null;
            while (DateTime.UtcNow < deadline)
            {
                // Checked at the start of each attempt, so a cancellation is seen between retries
                // as well as during the delay.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await _migrationRunner.ExecuteBundleAsync(
                        request.MigrationBundlePath,
                        request.CurrentProductSchema,
                        request.TargetProductSchema,
                        cancellationToken).ConfigureAwait(false);
                    if (workerWasRunning && request.RestartWorkerOnSuccess)
                    {
                        // CancellationToken.None keeps a cancellation that arrives after the
                        // schema has changed from abandoning the worker start.
                        await _workerServiceController.StartAsync(ServiceTimeout, CancellationToken.None).ConfigureAwait(false);
                        _logger.LogInformation(
                            UpdateLogEvents.WorkerStateChanged,
                            "Worker restarted after successful Product database migration.");
                    }

                    // The success result carries the runner's two values, whether the worker had
                    // been running, and the backup path when a backup was made.
                    return new ProductDatabaseMigrationResult(
                        true,
                        result.Item1,
                        result.Item2,
                        workerWasRunning,
                        $"Product DB upgraded to schema {result.Item2} for {request.TargetApplicationVersion}.",
                        backup?.BackupPath
                    );
                }
                catch (InvalidOperationException exception)
                    when (exception.Message.Contains("active queue lease", StringComparison.OrdinalIgnoreCase))
                {
                    // Only lease contention is retried, recognized by that phrase in the exception
                    // message; any other exception, including other InvalidOperationExceptions,
                    // goes straight to the outer catch. The last lease error becomes the timeout's
                    // inner exception.
                    last = exception;
                    _logger.LogWarning(
                        UpdateLogEvents.MigrationRetry,
                        "Product database migration is waiting for active queue leases to drain.");
                    // The delay honors cancellation, so cancelling during the wait ends the loop
                    // with an OperationCanceledException.
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                }
            }

            // Reached only when the deadline passes with every attempt blocked by leases.
            throw new TimeoutException(
                "Timed out waiting for Product DB queue leases to become quiescent.",
                last);
        }
        catch (Exception exception)
        {
            // Catches every failure inside the try, cancellation included, logs it once and
            // rethrows with the original stack trace; nothing here starts the worker again.
            _logger.LogError(
                UpdateLogEvents.MigrationFailed,
                exception,
                "Product database migration orchestration failed. Worker will not be restarted automatically.");
            throw;
        }
    }
}
