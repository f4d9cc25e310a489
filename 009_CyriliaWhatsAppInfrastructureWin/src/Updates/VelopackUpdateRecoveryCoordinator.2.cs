/*
 * Finishes an interrupted application update across a process restart, driven by a recovery state
 * that UpdateRecoveryStateStore persists for the given paths. TryResumePendingApply runs first:
 * when the state says an apply was requested and the update manager still holds that exact version
 * pending restart, it applies it and restarts. CompleteAfterStartupAsync runs once the app is up.
 * If the target version is not active, it restores the worker and clears the state. Otherwise it
 * checks the release identity, migrates the product database to the target schema with a
 * hash-verified bundle, confirms the exact schema, restarts the worker and clears the state. Any
 * failure records the MaintenanceRequired phase instead.
 */
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Updates;
using System.Security.Cryptography;
using Velopack;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public static class VelopackUpdateRecoveryCoordinator
{
    /// <summary>
    /// Bounds how long StartAsync may take when the worker service is restarted during recovery.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(45);

    public static void TryResumePendingApply(CyriliaProgramPaths paths, ILogger? logger = null)
    {
        logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        var state = new UpdateRecoveryStateStore(paths).Load();
        // Only the ApplyRequested phase is resumed here; every other phase is left for
        // CompleteAfterStartupAsync.
        if (state is null || state.Phase != UpdateRecoveryPhase.ApplyRequested)
        {
            return;
        }

        var manager = new UpdateManager(state.Source);
        // If the running version already equals the target, the apply finished and nothing is
        // resumed. A null CurrentVersion gives a null string, which never equals a non-null
        // target.
        if (string.Equals(manager.CurrentVersion?.ToString(), state.TargetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var pending = manager.UpdatePendingRestart;
        // The staged update must be the recorded target version, so a different pending release is
        // never applied from this path.
        if (pending is null || !string.Equals(pending.Version.ToString(), state.TargetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        logger.LogWarning(UpdateLogEvents.RecoveryDetected, "Interrupted application update apply was detected and will resume. TargetVersion={TargetVersion} RecoveryPhase={RecoveryPhase}", state.TargetVersion, state.Phase);
        // Velopack applies the staged package and relaunches the app, so this is the last step
        // taken here.
        manager.ApplyUpdatesAndRestart(pending);
    }

    public static async Task<UpdateRecoveryResult> CompleteAfterStartupAsync(
        CyriliaProgramPaths paths,
        IProductSchemaStateProvider schemaStateProvider,
        IUpdateCompatibilityPolicySource policySource,
        IProductDatabaseMigrationOrchestrator migrationOrchestrator,
        IWorkerServiceController workerServiceController,
        CancellationToken cancellationToken,
        ILogger? logger = null,
        Func<string, string?>? currentVersionReader = null)
    {
        logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        var store = new UpdateRecoveryStateStore(paths);
        var state = store.Load();
        if (state is null)
        {
            // Without saved state nothing is logged, touched or restarted.
            return UpdateRecoveryResult.None;
        }

        using var scope = logger.BeginScope(new Dictionary<string, object?>
        {
            ["OperationName"] = "Update.Recovery",
            ["TargetVersion"] = state.TargetVersion,
            ["SchemaBefore"] = state.CurrentProductSchema,
            ["TargetSchema"] = state.TargetProductSchema
        });
        logger.LogWarning(UpdateLogEvents.RecoveryDetected, "Application update recovery state detected. RecoveryPhase={RecoveryPhase} RestartWorker={RestartWorker}", state.Phase, state.RestartWorker);
        try
        {
            // A caller-supplied reader replaces the Velopack lookup, receiving the state's source
            // and returning the active version string.
            var activeVersion = currentVersionReader is null
                ? new UpdateManager(state.Source).CurrentVersion?.ToString()
                : currentVersionReader(state.Source);
            // A mismatch means the new package did not take effect. This is reported as a
            // rollback, not as maintenance: the worker is restored if flagged, the state is
            // cleared and both result flags are false.
            if (!string.Equals(activeVersion, state.TargetVersion, StringComparison.OrdinalIgnoreCase))
            {
                if (state.RestartWorker)
                {
                    await StartWorkerIfNeededAsync(workerServiceController, cancellationToken, logger).ConfigureAwait(false);
                }
                store.Clear();
                logger.LogWarning(UpdateLogEvents.RecoveryCompleted, "Previous application version remained active; update recovery state was cleared.");
                return new UpdateRecoveryResult(false, false, "تعذر تطبيق الحزمة الجديدة؛ بقي الإصدار السابق فعالًا وتمت استعادة Worker.");
            }

            var policy = await policySource.ForSource(state.Source).LoadTargetAsync(state.TargetVersion, cancellationToken).ConfigureAwait(false);
            ValidateInstalledReleaseIdentity(paths, policy);
            var schema = await schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A database schema above the target would not fit the installed version; the throw
            // lands in the catch below and forces maintenance mode.
            if (schema.CurrentVersion > policy.TargetProductSchema)
            {
                throw new InvalidOperationException("Product DB is newer than the applied application update; rollback is blocked.");
            }

            // Example: schema 5 with target 7 needs the bundle to exist and match the policy's
            // SHA-256 before anything runs. The MigratingDatabase phase is saved first, so an
            // interruption mid-migration leaves that phase on disk.
            if (schema.CurrentVersion < policy.TargetProductSchema)
            {
                if (string.IsNullOrWhiteSpace(state.MigrationBundlePath) || !File.Exists(state.MigrationBundlePath))
                {
                    throw new FileNotFoundException("Verified persistent migration bundle is missing.", state.MigrationBundlePath);
                }
                await VerifyMigrationBundleAsync(state.MigrationBundlePath!, policy.MigrationBundleSha256, cancellationToken).ConfigureAwait(false);
                store.Save(state with { Phase = UpdateRecoveryPhase.MigratingDatabase, UpdatedUtc = DateTimeOffset.UtcNow, LastError = null });
                await migrationOrchestrator.ExecuteAsync(new ProductDatabaseMigrationRequest(
                    state.TargetVersion,
                    schema.CurrentVersion,
                    policy.TargetProductSchema,
                    state.MigrationBundlePath!,
                    true), cancellationToken).ConfigureAwait(false);
            }

            // The schema is read again even when no migration ran; it must then equal the target
            // exactly, or the update is treated as failed.
            var after = await schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (after.CurrentVersion != policy.TargetProductSchema)
            {
                throw new InvalidOperationException("Product DB did not reach the exact schema required by the applied update.");
            }

            // The worker is started only after the schema is confirmed; on the failure path it is
            // not started here.
            if (state.RestartWorker)
            {
                await StartWorkerIfNeededAsync(workerServiceController, cancellationToken, logger).ConfigureAwait(false);
            }
            // The state is cleared only after a verified success, so an interrupted run is
            // detected again on the next start.
            store.Clear();
            logger.LogInformation(UpdateLogEvents.RecoveryCompleted, "Application update recovery completed. SchemaAfter={SchemaAfter}", after.CurrentVersion);
            return new UpdateRecoveryResult(true, false, $"اكتمل التحديث إلى {state.TargetVersion} وتم التحقق من Product DB schema {after.CurrentVersion}.");
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation and the identity or hash checks, ends here.
            // The original state is saved with MaintenanceRequired and the message in LastError,
            // and the result's second flag is set.
            logger.LogCritical(UpdateLogEvents.MaintenanceRequired, ex, "Application update recovery failed; maintenance mode is required.");
            store.Save(state with { Phase = UpdateRecoveryPhase.MaintenanceRequired, UpdatedUtc = DateTimeOffset.UtcNow, LastError = ex.Message });
            return new UpdateRecoveryResult(false, true, "لم يكتمل التحديث بأمان. بقي Worker متوقفًا ودخل البرنامج وضع الصيانة: " + ex.Message);
        }
    }

    /// <summary>
    /// The worker is started only when it reports Stopped; any other state is left unchanged.
    /// </summary>
    private static async Task StartWorkerIfNeededAsync(IWorkerServiceController controller, CancellationToken cancellationToken, ILogger logger)
    {
        var state = await controller.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (state == WorkerServiceState.Stopped)
        {
            await controller.StartAsync(ServiceTimeout, cancellationToken).ConfigureAwait(false);
            logger.LogInformation(UpdateLogEvents.WorkerStateChanged, "Worker restarted during application update recovery.");
        }
    }

    /// <summary>
    /// The target envelope is validated first, then identity is matched against this installation.
    /// The runtime lane is always compared exactly. The package id is compared only for a Velopack
    /// install with a non-blank local id, and the channel only for a Velopack install, ignoring
    /// case.
    /// </summary>
    private static void ValidateInstalledReleaseIdentity(CyriliaProgramPaths paths, UpdateCompatibilityPolicy policy)
    {
        policy.ValidateTargetEnvelope();
        if (!string.Equals(policy.RuntimeLane, paths.RuntimeLane, StringComparison.Ordinal))
        {
            throw new CryptographicException("Recovered update runtime lane does not match this installation.");
        }
        if (paths.IsVelopackInstalled
            && !string.IsNullOrWhiteSpace(paths.PackageId)
            && !string.Equals(policy.PackageId, paths.PackageId, StringComparison.Ordinal))
        {
            throw new CryptographicException("Recovered update package identity does not match this installation.");
        }
        if (paths.IsVelopackInstalled
            && !string.Equals(policy.Channel, paths.Channel, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Recovered update channel does not match this installation.");
        }
    }

    /// <summary>
    /// Hashes the bundle in 81920-byte chunks without loading the whole file, then compares the hex
    /// digest with the expected value.
    /// </summary>
    private static async Task VerifyMigrationBundleAsync(string path, string expectedSha256, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var buffer = new byte[81920];
        int count;
        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, count, null, 0);
        }

        // Finalizing with an empty block is what makes Hash available; an empty file still yields
        // the digest of zero bytes.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        var actual = Convert.ToHexString(sha.Hash ?? Array.Empty<byte>());
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept a
        // lowercase expected digest.
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Persistent migration bundle SHA-256 verification failed.");
        }
    }
}
