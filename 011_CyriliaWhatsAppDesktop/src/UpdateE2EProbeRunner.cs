/*
 * Runs an end-to-end update probe against an installed Velopack layout, driven by a JSON marker
 * file that survives the restart an update causes. On the first launch the marker is built from
 * environment variables and saved under local application data, keyed by a hash of the
 * application's base directory. Later launches reload that marker instead. Each run compares the
 * running version with the baseline and target versions, then either reports success, downloads
 * and applies the update, or fails, writing a JSON result file at each step. Finish records a
 * terminal stage and deletes the marker so the probe stops, while Write records an intermediate
 * stage and keeps the marker. Migration mode adds Product DB schema checks and a migration step on
 * both sides of the restart.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Compatibility;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Infrastructure.Windows;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
using Velopack;

namespace Cyrilia.WhatsApp.Desktop;

internal static class UpdateE2EProbeRunner
{
    /// <summary>
    /// These variables are read only when no marker file exists yet, and EnableVar must equal "YES"
    /// exactly (ordinal comparison) for a marker to be created.
    /// </summary>
    private const string EnableVar = "CYRILIA_UPDATE_E2E";
    private const string SourceVar = "CYRILIA_UPDATE_E2E_SOURCE";
    private const string TargetVar = "CYRILIA_UPDATE_E2E_TARGET_VERSION";
    private const string ResultVar = "CYRILIA_UPDATE_E2E_RESULT";
    private const string ModeVar = "CYRILIA_UPDATE_E2E_MODE";
    private const string DbVar = "CYRILIA_UPDATE_E2E_PRODUCT_DB_NAME";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Returns false only when there is no marker and the probe is not enabled, so the caller can
    /// continue with normal startup. Exceptions inside the try are recorded as Failed and return
    /// true, but errors thrown by LoadOrCreate happen before the try and propagate to the caller.
    /// </summary>
    public static async Task<bool> TryRunAsync(CancellationToken ct)
    {
        var markerPath = GetMarkerPath();
        var marker = LoadOrCreate(markerPath);
        if (marker is null) return false;
        try
        {
            // The marker's source directory serves as the update feed for every check and download
            // in this run.
            var mgr = new UpdateManager(marker.SourceDirectory);
            var current = mgr.CurrentVersion?.ToString();
            if (!mgr.IsInstalled)
            {
                return Finish(marker, markerPath, "Failed", current,
                    "Probe must run from installed Velopack layout.");
            }
            // The mode comparison ignores case, so "migration" also selects the database flow.
            if (marker.Mode.Equals("Migration", StringComparison.OrdinalIgnoreCase))
            {
                return await RunMigrationAsync(marker, markerPath, current, ct).ConfigureAwait(false);
            }
            // This is a baseline-only run. For example, baseline 1.0.0, target 1.0.0 and running
            // 1.0.0 finish as BaselineInstalled without contacting the feed.
            if (string.Equals(current, marker.BaselineVersion, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(marker.TargetVersion, marker.BaselineVersion, StringComparison.OrdinalIgnoreCase))
            {
                return Finish(marker, markerPath, "BaselineInstalled", current,
                    "Baseline package launched successfully.");
            }
            // This is the second launch, after ApplyUpdatesAndRestart has relaunched the app. The
            // running version now equals the target, so the probe ends here and the marker is
            // deleted.
            if (string.Equals(current, marker.TargetVersion, StringComparison.OrdinalIgnoreCase))
            {
                return Finish(marker, markerPath, "Updated", current,
                    "Target version is running after apply/restart.");
            }
            var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
            {
                return Finish(marker, markerPath, "Failed", current,
                    "No applicable update found.");
            }
            // A feed offering 1.2.0 when the target is 1.1.0 fails here instead of installing an
            // unexpected version.
            if (!string.Equals(update.TargetFullRelease.Version.ToString(), marker.TargetVersion, StringComparison.OrdinalIgnoreCase))
            {
                return Finish(marker, markerPath, "Failed", current,
                    $"Feed target mismatch: {update.TargetFullRelease.Version}.");
            }
            await mgr.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // Write is used instead of Finish so the marker stays on disk and the relaunched
            // process resumes the probe.
            Write(marker, "Downloaded", current, "Target downloaded; apply/restart requested.");
            mgr.ApplyUpdatesAndRestart(update);
            return true;
        }
        catch (Exception ex)
        {
            // The current version is reported as null because the exception may have been thrown
            // before it was read.
            return Finish(marker, markerPath, "Failed", null,
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }
    /// <summary>
    /// Mirrors the standard flow's three cases: baseline confirmation, target verification after
    /// restart, or migration and apply from the old version. Every failure is recorded through
    /// Finish.
    /// </summary>
    private static async Task<bool> RunMigrationAsync(
        ProbeMarker marker,
        string markerPath,
        string? current,
        CancellationToken ct)
    {
        // This exception reaches TryRunAsync's catch, which records it as Failed.
        if (string.IsNullOrWhiteSpace(marker.ProductDbName))
            throw new InvalidOperationException("Migration E2E DB name missing.");
        // Targets the LocalDB instance, using the database name stored in the marker.
        var connection = new SqlClientConnectionFactory(
            @"Server=(localdb)\MSSQLLocalDB;Database=" +
            marker.ProductDbName +
            @";Integrated Security=True;TrustServerCertificate=True;");
        var dialect = new NamedSqlCommandDialect();
        var schemaProvider = new ProductSchemaStateProvider(connection);
        var policySource = new UpdateCompatibilityPolicySource(
            marker.SourceDirectory,
            UpdatePolicySignatureVerifierFactory.CreateForExplicitE2E());
        var migrationRunner = new ProductMigrationRunner(connection, dialect);
        var worker = new WindowsWorkerServiceController(
            "Cyrilia.WhatsApp.Worker.UpdateE2E.DoesNotExist");
        // ProductDatabaseBackupMode.None is passed, so the orchestrator is asked for no backup
        // before migrating.
        var orchestrator = new ProductDatabaseMigrationOrchestrator(
            schemaProvider,
            migrationRunner,
            worker,
            backupMode: ProductDatabaseBackupMode.None);
        // The service shares the same schema provider, policy source, orchestrator and worker
        // instances that the recovery path below uses.
        var service = new VelopackApplicationUpdateService(
            new VelopackUpdateOptions(true, marker.SourceDirectory, false, false),
            schemaProvider,
            policySource,
            orchestrator,
            worker);
        if (string.Equals(current, marker.BaselineVersion, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(marker.TargetVersion, marker.BaselineVersion, StringComparison.OrdinalIgnoreCase))
        {
            var schema = await schemaProvider.ReadAsync(ct).ConfigureAwait(false);
            var policy = policySource.LoadCurrent();
            var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
            if (!decision.IsSafe)
                return Finish(marker, markerPath, "Failed", current,
                    "Baseline compatibility failed: " + decision.Message);
            return Finish(marker, markerPath, "MigrationBaselineInstalled", current,
                $"Baseline installed with schema {schema.CurrentVersion}.");
        }
        if (string.Equals(current, marker.TargetVersion, StringComparison.OrdinalIgnoreCase))
        {
            // On the target version, the recovery coordinator must complete its post-startup work
            // before the schema is judged. A failed recovery ends the probe without reading the
            // schema.
            var recovery = await VelopackUpdateRecoveryCoordinator.CompleteAfterStartupAsync(
                CyriliaProgramPaths.Resolve(),
                schemaProvider,
                policySource,
                orchestrator,
                worker,
                ct).ConfigureAwait(false);
            if (!recovery.Succeeded)
                return Finish(marker, markerPath, "Failed", current,
                    "Target update recovery failed: " + recovery.Message);
            var schema = await schemaProvider.ReadAsync(ct).ConfigureAwait(false);
            var policy = policySource.LoadCurrent();
            var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
            // Both conditions are required: the decision must be safe and the schema must exactly
            // equal the policy's target. A safe but unmigrated schema still fails.
            if (!decision.IsSafe || schema.CurrentVersion != policy.TargetProductSchema)
                return Finish(marker, markerPath, "Failed", current,
                    $"Target restart compatibility failed. Schema={schema.CurrentVersion}, target={policy.TargetProductSchema}.");
            return Finish(marker, markerPath, "MigrationUpdated", current,
                $"Target running with Product DB schema {schema.CurrentVersion}.");
        }
        // The old version must pass through these stages in order: DatabaseMigrationRequired, then
        // ReadyToRestart, then an unchanged schema, then apply. Any other stage ends the probe as
        // Failed.
        var checkedState = await service.CheckAsync(ct).ConfigureAwait(false);
        if (checkedState.Stage != ApplicationUpdateStage.DatabaseMigrationRequired)
            return Finish(marker, markerPath, "Failed", current,
                $"Expected DatabaseMigrationRequired, actual={checkedState.Stage}: {checkedState.Message}");
        Write(marker, "MigrationRequired", current,
            $"Update requires Product DB {checkedState.CurrentProductSchema}->{checkedState.TargetProductSchema}.");
        var prepared = await service.PrepareDatabaseAsync(ct).ConfigureAwait(false);
        if (prepared.Stage != ApplicationUpdateStage.ReadyToRestart)
            return Finish(marker, markerPath, "Failed", current,
                $"Verified update did not reach ReadyToRestart: {prepared.Stage}: {prepared.Message}");
        // Re-reads the schema to confirm preparation did not migrate it early. For example, a
        // checked schema of 3 and a re-read value of 4 fails.
        var unchanged = await schemaProvider.ReadAsync(ct).ConfigureAwait(false);
        if (unchanged.CurrentVersion != checkedState.CurrentProductSchema)
            return Finish(marker, markerPath, "Failed", current,
                $"Old version changed Product DB before apply. Schema={unchanged.CurrentVersion}.");
        Write(marker, "MigrationDownloaded", current,
            $"Schema remains {unchanged.CurrentVersion}; target and migration bundle verified; restarting.");
        // The marker is kept, so the relaunched target enters the target branch above.
        await service.ApplyAndRestartAsync(ct).ConfigureAwait(false);
        return true;
    }
    /// <summary>
    /// An existing marker takes precedence over the environment variables, which lets a restarted
    /// process resume even when those variables are absent. A file containing the JSON literal null
    /// deserializes to null and disables the probe.
    /// </summary>
    private static ProbeMarker? LoadOrCreate(string markerPath)
    {
        if (File.Exists(markerPath))
        {
            return JsonSerializer.Deserialize<ProbeMarker>(File.ReadAllText(markerPath, Encoding.UTF8), JsonOptions);
        }
        if (!string.Equals(Environment.GetEnvironmentVariable(EnableVar), "YES", StringComparison.Ordinal))
            return null;
        var source = Environment.GetEnvironmentVariable(SourceVar)?.Trim();
        var target = Environment.GetEnvironmentVariable(TargetVar)?.Trim();
        var result = Environment.GetEnvironmentVariable(ResultVar)?.Trim();
        // The mode defaults to "Standard". Any value other than Migration (ignoring case) takes
        // the standard path.
        var mode = Environment.GetEnvironmentVariable(ModeVar)?.Trim() ?? "Standard";
        var productDb = Environment.GetEnvironmentVariable(DbVar)?.Trim();
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(result))
        {
            throw new InvalidOperationException("Update E2E source/target/result are required.");
        }
        if (mode.Equals("Migration", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(productDb))
        {
            throw new InvalidOperationException("Migration Update E2E requires DB name.");
        }
        var sourceFullPath = Path.GetFullPath(source);
        // The baseline is whatever version UpdateManager reports at marker creation. If it is
        // empty, the target is used instead. For example, no reported version with target 2.0.0
        // stores baseline 2.0.0, which makes the run a baseline-only check.
        var baseline = new UpdateManager(sourceFullPath).CurrentVersion?.ToString();
        var marker = new ProbeMarker(sourceFullPath, string.IsNullOrWhiteSpace(baseline) ? target : baseline, target, Path.GetFullPath(result), mode, productDb, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        // The marker is persisted before any update work begins, so a later restart can find it.
        File.WriteAllText(markerPath, JsonSerializer.Serialize(marker, JsonOptions), Encoding.UTF8);
        return marker;
    }
    /// <summary>
    /// Always returns true. A failed delete is ignored, which leaves the marker in place so the
    /// next launch runs the probe again.
    /// </summary>
    private static bool Finish(ProbeMarker m, string path, string stage, string? current, string message)
    {
        Write(m, stage, current, message);
        try { File.Delete(path); } catch { }
        return true;
    }
    private static void Write(ProbeMarker m, string stage, string? current, string message)
    {
        // The result file is overwritten each time, so it holds only the latest stage.
        Directory.CreateDirectory(Path.GetDirectoryName(m.ResultPath)!);
        File.WriteAllText(m.ResultPath, JsonSerializer.Serialize(new ProbeResult(
            stage, current, m.TargetVersion, message, AppContext.BaseDirectory, DateTimeOffset.UtcNow), JsonOptions), Encoding.UTF8);
    }
    private static string GetMarkerPath()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Trailing separators are trimmed so that paths differing only by a final slash hash to
        // the same marker name.
        var fullPath = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Keeps the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 path, giving
        // each install directory its own marker file.
        var pathHash = HexCompat.ToUpperHex(CryptoCompat.Sha256(Encoding.UTF8.GetBytes(fullPath))).Substring(0, 16);
        return Path.Combine(programData, "EvreVex", "Cyrilia", "UpdateE2E", pathHash + ".json");
    }
    /// <summary>
    /// Both records are serialized with indented JSON and their default property names, so the
    /// marker and result files use these property names.
    /// </summary>
    private sealed record ProbeMarker(string SourceDirectory, string BaselineVersion, string TargetVersion, string ResultPath, string Mode, string? ProductDbName, DateTimeOffset StartedUtc);
    private sealed record ProbeResult(string Stage, string? CurrentVersion, string TargetVersion, string Message, string ApplicationBaseDirectory, DateTimeOffset ObservedUtc);
}
