/*
 * Runs an opt-in end-to-end update probe at startup. A JSON marker under the local application
 * data folder is created from environment variables on the first launch and read back on later
 * launches, carrying the feed directory, baseline and target versions, result file and mode across
 * the restart an update causes. TryRunAsync compares the running version with the marker to decide
 * which step this launch is: standard mode drives the Velopack check, download and apply directly,
 * and migration mode goes through the database-aware update service against a LocalDB database.
 * Every step writes a stage record to the result file; terminal stages go through Finish, which
 * also deletes the marker.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
using Velopack;

namespace Cyrilia.WhatsApp.Desktop;

internal static class UpdateE2EProbeRunner
{
    /// <summary>
    /// Compared ordinally, so only the exact text "YES" enables the probe, and it is read only when
    /// no marker exists yet.
    /// </summary>
    private const string EnableVar = "CYRILIA_UPDATE_E2E";
    private const string SourceVar = "CYRILIA_UPDATE_E2E_SOURCE";
    private const string TargetVar = "CYRILIA_UPDATE_E2E_TARGET_VERSION";
    private const string ResultVar = "CYRILIA_UPDATE_E2E_RESULT";
    /// <summary>
    /// An absent mode defaults to "Standard"; any value other than "Migration", ignoring case,
    /// takes the standard path.
    /// </summary>
    private const string ModeVar = "CYRILIA_UPDATE_E2E_MODE";
    private const string DbVar = "CYRILIA_UPDATE_E2E_PRODUCT_DB_NAME";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Returns false only when there is no marker and the probe is not enabled; every other
    /// outcome, failures included, returns true. The baseline test comes before the target test so
    /// that a marker whose baseline equals its target reports BaselineInstalled rather than
    /// Updated.
    /// </summary>
    public static async Task<bool> TryRunAsync(CancellationToken ct)
    {
        var markerPath = GetMarkerPath();
        var marker = LoadOrCreate(markerPath);
        if (marker is null) return false;
        try
        {
            var manager = new UpdateManager(marker.SourceDirectory);
            var current = manager.CurrentVersion?.ToString();
            // Checked before the mode dispatch, so migration probes also need the installed
            // layout.
            if (!manager.IsInstalled)
                return Finish(marker,markerPath,"Failed",current,"Probe must run from installed Velopack layout.");
            if (marker.Mode.Equals("Migration",StringComparison.OrdinalIgnoreCase))
                return await RunMigrationAsync(marker,markerPath,current,ct).ConfigureAwait(false);
            if(string.Equals(current,marker.BaselineVersion,StringComparison.OrdinalIgnoreCase) &&
               string.Equals(marker.TargetVersion,marker.BaselineVersion,StringComparison.OrdinalIgnoreCase))
                return Finish(marker,markerPath,"BaselineInstalled",current,"Baseline package launched successfully.");
            if(string.Equals(current,marker.TargetVersion,StringComparison.OrdinalIgnoreCase))
                return Finish(marker,markerPath,"Updated",current,"Target version is running after apply/restart.");
            // Reached only on the pre-update launch, for example baseline 1.0.0, target 1.1.0,
            // running 1.0.0.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if(update is null) return Finish(marker,markerPath,"Failed",current,"No applicable update found.");
            if(!string.Equals(update.TargetFullRelease.Version.ToString(),marker.TargetVersion,StringComparison.OrdinalIgnoreCase))
                return Finish(marker,markerPath,"Failed",current,$"Feed target mismatch: {update.TargetFullRelease.Version}.");
            await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // Write rather than Finish keeps the marker on disk, so the relaunched 1.1.0 finds it
            // and takes the Updated branch.
            Write(marker,"Downloaded",current,"Target downloaded; apply/restart requested.");
            manager.ApplyUpdatesAndRestart(update);
            return true;
        }
        catch(Exception exception)
        {
            // No version is recorded here because the failure may happen before the current
            // version is read.
            return Finish(marker,markerPath,"Failed",null,exception.GetType().Name+": "+exception.Message);
        }
    }

    /// <summary>
    /// Follows the same three launches as the standard path: baseline-only, pre-update on the
    /// baseline, and after restart on the target.
    /// </summary>
    private static async Task<bool> RunMigrationAsync(
        ProbeMarker marker,string path,string? current,CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(marker.ProductDbName))
            throw new InvalidOperationException("Migration E2E DB name missing.");

        // Targets the default LocalDB instance with Windows authentication, using the database
        // name carried in the marker.
        var connection = new SqlClientConnectionFactory(
            $"Server=(localdb)\\MSSQLLocalDB;Database={marker.ProductDbName};Integrated Security=True;TrustServerCertificate=True;");
        var dialect = new NamedSqlCommandDialect();
        var schemaProvider = new ProductSchemaStateProvider(connection);
        var policy = new UpdateCompatibilityPolicySource(marker.SourceDirectory,
            UpdatePolicySignatureVerifierFactory.CreateForExplicitE2E());
        var runner = new ProductMigrationRunner(connection,dialect);
        var workers = new WindowsWorkerServiceController("Cyrilia.WhatsApp.Worker.UpdateE2E.DoesNotExist");
        var orchestrator = new ProductDatabaseMigrationOrchestrator(
            schemaProvider,runner,workers,null,null,ProductDatabaseBackupMode.Disabled);
        var service = new VelopackApplicationUpdateService(
            new VelopackUpdateOptions(AllowPreview:true,FileSource:marker.SourceDirectory),
            schemaProvider,policy,orchestrator,workers);

        if(string.Equals(current,marker.BaselineVersion,StringComparison.OrdinalIgnoreCase) &&
           string.Equals(marker.TargetVersion,marker.BaselineVersion,StringComparison.OrdinalIgnoreCase))
        {
            var schema = await schemaProvider.ReadAsync(ct).ConfigureAwait(false);
            var baselinePolicy = policy.LoadCurrent();
            var safety = UpdateCompatibilityEvaluator.Evaluate(schema,baselinePolicy);
            if(!safety.IsSafe)
                return Finish(marker,path,"Failed",current,"Baseline compatibility failed: "+safety.Message);
            return Finish(marker,path,"MigrationBaselineInstalled",current,
                $"Baseline installed with schema {schema.CurrentVersion}.");
        }

        // After the restart, recovery must finish first; the probe then passes only if the policy
        // judges the schema compatible and the schema equals the policy's target schema exactly.
        if(string.Equals(current,marker.TargetVersion,StringComparison.OrdinalIgnoreCase))
        {
            var recovery = await VelopackUpdateRecoveryCoordinator.CompleteAfterStartupAsync(
                CyriliaProgramPaths.Resolve(),schemaProvider,policy,orchestrator,workers,ct)
                .ConfigureAwait(false);
            if(!recovery.Succeeded)
                return Finish(marker,path,"Failed",current,"Target update recovery failed: "+recovery.Message);
            var schema = await schemaProvider.ReadAsync(ct).ConfigureAwait(false);
            var targetPolicy = policy.LoadCurrent();
            if(UpdateCompatibilityEvaluator.Evaluate(schema,targetPolicy).IsSafe==false ||
               schema.CurrentVersion!=targetPolicy.TargetProductSchema)
                return Finish(marker,path,"Failed",current,
                    $"Target restart compatibility failed. Schema={schema.CurrentVersion}, target={targetPolicy.TargetProductSchema}.");
            return Finish(marker,path,"MigrationUpdated",current,
                $"Target running with Product DB schema {schema.CurrentVersion}.");
        }

        // On the pre-update launch the check must report DatabaseMigrationRequired, otherwise the
        // migration scenario is not being exercised and the probe fails.
        var checkedState = await service.CheckAsync(ct).ConfigureAwait(false);
        if(checkedState.Stage!=ApplicationUpdateStage.DatabaseMigrationRequired)
            return Finish(marker,path,"Failed",current,
                $"Expected DatabaseMigrationRequired, actual={checkedState.Stage}: {checkedState.Message}");
        Write(marker,"MigrationRequired",current,
            $"Update requires Product DB {checkedState.CurrentProductSchema}->{checkedState.TargetProductSchema}.");
        var prepared = await service.PrepareDatabaseAsync(ct).ConfigureAwait(false);
        if(prepared.Stage!=ApplicationUpdateStage.ReadyToRestart)
            return Finish(marker,path,"Failed",current,
                $"Verified update did not reach ReadyToRestart: {prepared.Stage}: {prepared.Message}");
        // Preparing must leave the schema exactly as the check reported it, so any change has to
        // come from the target version after the restart.
        var preSchema = await schemaProvider.ReadAsync(ct).ConfigureAwait(false);
        if(preSchema.CurrentVersion!=checkedState.CurrentProductSchema)
            return Finish(marker,path,"Failed",current,
                $"Old version changed Product DB before apply. Schema={preSchema.CurrentVersion}.");

        Write(marker,"MigrationDownloaded",current,
            $"Schema remains {preSchema.CurrentVersion}; target and migration bundle verified; restarting.");
        // The marker stays in place here, as in the standard path, for the relaunched target.
        await service.ApplyAndRestartAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// An existing marker always wins over the environment, so later launches ignore changed
    /// variables until Finish removes the file.
    /// </summary>
    private static ProbeMarker? LoadOrCreate(string markerPath)
    {
        if (File.Exists(markerPath))
            return JsonSerializer.Deserialize<ProbeMarker>(File.ReadAllText(markerPath,Encoding.UTF8),JsonOptions);
        if (!string.Equals(Environment.GetEnvironmentVariable(EnableVar),"YES",StringComparison.Ordinal))
            return null;
        var source = Environment.GetEnvironmentVariable(SourceVar)?.Trim();
        var target = Environment.GetEnvironmentVariable(TargetVar)?.Trim();
        var result = Environment.GetEnvironmentVariable(ResultVar)?.Trim();
        var mode = Environment.GetEnvironmentVariable(ModeVar)?.Trim() ?? "Standard";
        var db = Environment.GetEnvironmentVariable(DbVar)?.Trim();
        if(string.IsNullOrWhiteSpace(source)||string.IsNullOrWhiteSpace(target)||string.IsNullOrWhiteSpace(result))
            throw new InvalidOperationException("Update E2E source/target/result are required.");
        if(mode.Equals("Migration",StringComparison.OrdinalIgnoreCase)&&string.IsNullOrWhiteSpace(db))
            throw new InvalidOperationException("Migration Update E2E requires DB name.");
        var normalized=Path.GetFullPath(source); var info=new UpdateManager(normalized);
        // The baseline is the version installed under the feed directory; if none is reported, the
        // target is used, which turns the run into a baseline-only check that finishes when the
        // running version equals the target.
        var baseline=info.CurrentVersion?.ToString(); var marker=new ProbeMarker(normalized,
            string.IsNullOrWhiteSpace(baseline)?target:baseline,target,Path.GetFullPath(result),
            mode,db,DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        File.WriteAllText(markerPath,JsonSerializer.Serialize(marker,JsonOptions),Encoding.UTF8); return marker;
    }

    /// <summary>
    /// Always returns true. Errors from deleting the marker are ignored, so the result record
    /// written just before still stands.
    /// </summary>
    private static bool Finish(ProbeMarker m,string path,string stage,string? current,string message)
    {
        Write(m,stage,current,message); try{File.Delete(path);}catch{} return true;
    }
    private static void Write(ProbeMarker m,string stage,string? current,string message)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(m.ResultPath)!);
        // Overwrites the result file at every stage, so only the latest stage is ever visible to
        // whoever reads it.
        File.WriteAllText(m.ResultPath,JsonSerializer.Serialize(new ProbeResult(stage,current,m.TargetVersion,message,AppContext.BaseDirectory,DateTimeOffset.UtcNow),JsonOptions),Encoding.UTF8);
    }
    private static string GetMarkerPath()
    {
        var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Keys the marker to the application's base directory with trailing separators trimmed, so
        // "C:\app\" and "C:\app" map to the same file; the name keeps the first 16 characters of
        // the hex digest.
        var hash=HexCompat.ToUpperHex(CryptoCompat.Sha256(Encoding.UTF8.GetBytes(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar))))[..16];
        return Path.Combine(local,"EvreVex","Cyrilia","UpdateE2E",hash+".json");
    }
    /// <summary>
    /// Serialized as the marker file; StartedUtc is written once at creation and never read back by
    /// this code.
    /// </summary>
    private sealed record ProbeMarker(string SourceDirectory,string BaselineVersion,string TargetVersion,string ResultPath,string Mode,string? ProductDbName,DateTimeOffset StartedUtc);
    private sealed record ProbeResult(string Stage,string? CurrentVersion,string TargetVersion,string Message,string ApplicationBaseDirectory,DateTimeOffset ObservedUtc);
}
