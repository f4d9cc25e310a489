/*
 * Finishes an application update on the next startup, driven by a persisted recovery record. With
 * no record, or a no-op record without an error, nothing happens. When the running version differs
 * from the recorded target, the package is treated as not applied: the previous version and
 * unchanged schema are checked, the worker is restored and the record is cleared. Otherwise the
 * target release policy is loaded, the installed identity is checked, the product database is
 * migrated to the exact target schema from a hash-verified bundle, and the worker is restarted.
 * Any exception saves the record as MaintenanceRequired with the error and returns a result that
 * demands maintenance.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using Cyrilia.WhatsApp.Application.Updates;
using Velopack;
using Velopack.Sources;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

/// <summary>
/// Succeeded and MaintenanceRequired vary independently: a package that was not applied returns
/// false/false, while a failed recovery returns false/true.
/// </summary>
public sealed record UpdateRecoveryResult(bool Succeeded, bool MaintenanceRequired, string Message)
{
    public static UpdateRecoveryResult None { get; } = new(true, false, string.Empty);
}

public static class VelopackUpdateRecoveryCoordinator
{
    /// <summary>
    /// Timeout passed to the worker start call when recovery restarts the service.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(45);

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
        var recovery = new UpdateRecoveryStateStore(paths);
        var state = recovery.Load();
        if (state is null) return UpdateRecoveryResult.None;
        // A no-op record that still carries a LastError is not skipped, so it is processed again
        // below.
        if (state.Phase == UpdateRecoveryPhase.Noop && state.LastError is null) return UpdateRecoveryResult.None;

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
            // currentVersionReader lets callers supply the installed version for a source; by
            // default Velopack's UpdateManager for the recorded source reports it, and null counts
            // as unknown.
            var currentVersion = currentVersionReader is null
                ? new UpdateManager(state.Source).CurrentVersion?.ToString()
                : currentVersionReader(state.Source);
            if (!string.Equals(currentVersion, state.TargetVersion, StringComparison.OrdinalIgnoreCase))
            {
                // Velopack's update batch intentionally rolls back to the previously
                // installed package when another process still holds application
                // files.  Treat that as a normal recovery path, not as an external
                // product migration: there is no verified target-release bundle yet,
                // so run nothing and retain the current compatible schema.
                var currentPolicy = policySource.LoadCurrent();
                // This path is accepted only when the running version is known and equals the
                // current policy version; otherwise it throws and the catch enters maintenance.
                if (string.IsNullOrWhiteSpace(currentVersion) || !string.Equals(currentVersion, currentPolicy.Version, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("تعذر التحقق من إصدار البرنامج الحالي؛ لم تتم استعادة Worker.");
                }

                var unchangedSchema = await schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
                var compatibility = UpdateCompatibilityEvaluator.Evaluate(unchangedSchema, currentPolicy);
                // The schema must equal the value recorded before the update and still pass the
                // current policy; for example, a record of 7 with a live schema of 8 throws.
                if (unchangedSchema.CurrentVersion != state.CurrentProductSchema || !compatibility.IsSafe)
                {
                    throw new InvalidOperationException("تغيّر مخطط قاعدة المنتج أو لم يعد متوافقًا مع الإصدار السابق؛ لا يمكن استعادة Worker بأمان.");
                }

                // The worker is restarted only when the record asks for it, and before the record
                // is cleared, so a failed restart lands in the catch with the record kept.
                if (state.RestartWorker)
                {
                    await StartWorkerIfNeededAsync(workerServiceController, cancellationToken, logger).ConfigureAwait(false);
                }

                recovery.Clear();
                logger.LogWarning(UpdateLogEvents.RecoveryCompleted,
                    "Application package was not applied. Previous version and compatible schema retained; automatic apply retry is disabled. CurrentVersion={CurrentVersion} SchemaAfter={SchemaAfter} RestartWorker={RestartWorker}",
                    currentVersion, unchangedSchema.CurrentVersion, state.RestartWorker);
                // Not succeeded, yet no maintenance, because the previous installation and schema
                // are intact.
                return new(false, false,
                    $"لم يكتمل تطبيق التحديث إلى {state.TargetVersion}؛ بقي الإصدار {currentVersion} دون تغيير، وتمت استعادة حالة Worker السابقة. " +
                    "لن تتكرر محاولة التحديث تلقائيًا. أغلق نوافذ مستكشف الملفات والبرامج التي تستخدم مجلد تثبيت Cyrilia، ثم أعد المحاولة من نافذة التحديثات. إذا استمر الفشل، راجع سجل Velopack.");
            }

            // The target policy comes from the recorded update source for the recorded target
            // version.
            var policy = await policySource.ForSource(state.Source).LoadTargetAsync(state.TargetVersion, cancellationToken).ConfigureAwait(false);
            ValidateInstalledReleaseIdentity(paths, policy);
            var schema = await schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A schema newer than the target throws, an older one is migrated, and an equal one
            // skips migration; for example, schema 5 with target 7 migrates from 5 to 7.
            if (schema.CurrentVersion > policy.TargetProductSchema)
            {
                throw new InvalidOperationException("Product DB is newer than the applied application update; rollback is blocked.");
            }
            if (schema.CurrentVersion < policy.TargetProductSchema)
            {
                // A missing or empty bundle path throws FileNotFoundException, which the catch
                // turns into maintenance.
                var verifiedBundle = state.MigrationBundlePath is { Length: > 0 } && File.Exists(state.MigrationBundlePath)
                    ? state.MigrationBundlePath!
                    : throw new FileNotFoundException("Verified persistent migration bundle is missing.", state.MigrationBundlePath);
                await VerifyMigrationBundleAsync(verifiedBundle, policy.MigrationBundleSha256, cancellationToken).ConfigureAwait(false);
                // The phase is saved as MigratingDatabase before migration runs, so an interrupted
                // migration leaves a record that is not a no-op and is processed on the next
                // startup.
                recovery.Save(state with { Phase = UpdateRecoveryPhase.MigratingDatabase, UpdatedUtc = DateTimeOffset.UtcNow, LastError = null });
                await migrationOrchestrator.ExecuteAsync(new ProductDatabaseMigrationRequest(state.TargetVersion, schema.CurrentVersion, policy.TargetProductSchema, verifiedBundle, true), cancellationToken).ConfigureAwait(false);
            }

            // The schema is read again even when no migration ran, and it must equal the target
            // exactly.
            var after = await schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (after.CurrentVersion != policy.TargetProductSchema)
            {
                throw new InvalidOperationException("Product DB did not reach the exact schema required by the applied update.");
            }
            if (state.RestartWorker)
            {
                await StartWorkerIfNeededAsync(workerServiceController, cancellationToken, logger).ConfigureAwait(false);
            }

            // The record is cleared only after the schema check and any worker restart have
            // succeeded.
            recovery.Clear();
            logger.LogInformation(UpdateLogEvents.RecoveryCompleted, "Application update recovery completed. SchemaAfter={SchemaAfter}", after.CurrentVersion);
            return new(true, false, $"اكتمل التحديث إلى {state.TargetVersion} وتم التحقق من Product DB schema {after.CurrentVersion}.");
        }
        catch (Exception exception)
        {
            logger.LogCritical(UpdateLogEvents.MaintenanceRequired, exception, "Application update recovery failed; maintenance mode is required.");
            // The record stays with phase MaintenanceRequired and the exception message, so the
            // next startup processes it again.
            recovery.Save(state with { Phase = UpdateRecoveryPhase.MaintenanceRequired, UpdatedUtc = DateTimeOffset.UtcNow, LastError = exception.Message });
            return new(false, true, "لم يكتمل التحديث بأمان. بقي Worker متوقفًا ودخل البرنامج وضع الصيانة: " + exception.Message);
        }
    }

    /// <summary>
    /// Starts the worker when it is Stopped or StopPending, leaves it alone when Running, and
    /// throws for any other state.
    /// </summary>
    private static async Task StartWorkerIfNeededAsync(IWorkerServiceController controller, CancellationToken cancellationToken, ILogger logger)
    {
        var state = await controller.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (state == WorkerServiceState.Stopped || state == WorkerServiceState.StopPending)
        {
            await controller.StartAsync(ServiceTimeout, cancellationToken).ConfigureAwait(false);
            logger.LogInformation(UpdateLogEvents.WorkerStateChanged, "Worker restarted during application update recovery.");
        }
        else if (state != WorkerServiceState.Running)
        {
            throw new InvalidOperationException($"تعذر استعادة خدمة Worker والتحقق من تشغيلها. الحالة: {state}.");
        }
    }

    /// <summary>
    /// Matches the target policy to this installation: the runtime lane must always match exactly,
    /// the package id only when Velopack-installed with a known id, and the channel, ignoring case,
    /// when Velopack-installed; each mismatch throws CryptographicException.
    /// </summary>
    private static void ValidateInstalledReleaseIdentity(CyriliaProgramPaths paths, UpdateCompatibilityPolicy policy)
    {
        policy.ValidateTargetEnvelope();
        if (!string.Equals(policy.RuntimeLane, paths.RuntimeLane, StringComparison.Ordinal))
            throw new CryptographicException("Recovered update runtime lane does not match this installation.");
        if (paths.IsVelopackInstalled && !string.IsNullOrWhiteSpace(paths.PackageId)
                                      && !string.Equals(policy.PackageId, paths.PackageId, StringComparison.Ordinal))
            throw new CryptographicException("Recovered update package identity does not match this installation.");
        if (paths.IsVelopackInstalled && !string.Equals(policy.Channel, paths.Channel, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Recovered update channel does not match this installation.");
    }

    /// <summary>
    /// Hashes the file with SHA-256 in 81920-byte chunks and compares the uppercase hex digest to
    /// the expected value, ignoring case.
    /// </summary>
    private static async Task VerifyMigrationBundleAsync(string path, string expectedSha256, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, null, 0);
        }

        // The empty final block completes the hash so that Hash is populated.
        sha.TransformFinalBlock([], 0, 0);
        var actual = Convert.ToHexString(sha.Hash ?? []);
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Persistent migration bundle SHA-256 verification failed.");
        }
    }
}
