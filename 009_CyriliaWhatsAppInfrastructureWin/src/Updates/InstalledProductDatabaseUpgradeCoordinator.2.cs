/*
 * Brings the installed product database up to the schema a compatibility policy names. The policy
 * is validated and checked against the current schema state, and only a
 * RequiresProductDatabaseMigration disposition leads to fetching a migration bundle for the
 * installed assets directory and running it through the migration orchestrator. The bundle file is
 * deleted whatever the migration outcome. The schema state is then read again, so the returned
 * decision reflects the database as it now stands rather than what the orchestrator reported.
 */
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public sealed class InstalledProductDatabaseUpgradeCoordinator
{
    private readonly IProductSchemaStateProvider _schemaStateProvider;
    private readonly IUpdateCompatibilityPolicySource _policySource;
    private readonly IProductDatabaseMigrationOrchestrator _migrationOrchestrator;
    private readonly string _installedAssetsDirectory;
    public InstalledProductDatabaseUpgradeCoordinator(IProductSchemaStateProvider schemaStateProvider, IUpdateCompatibilityPolicySource policySource, IProductDatabaseMigrationOrchestrator migrationOrchestrator, string installedAssetsDirectory)
    {
        _schemaStateProvider = schemaStateProvider;
        _policySource = policySource;
        _migrationOrchestrator = migrationOrchestrator;
        // The directory is stored as a full path, so a relative argument is resolved once, at
        // construction. A null, empty or whitespace value throws ArgumentException.
        _installedAssetsDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(installedAssetsDirectory) ? throw new ArgumentException("Installed assets directory is required.", nameof(installedAssetsDirectory)) : installedAssetsDirectory);
    }

    public async Task<InstalledProductDatabaseUpgradeResult> EvaluateAndUpgradeAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken)
    {
        Guard.NotNull(policy, nameof(policy));
        policy.Validate();
        var before = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        var decision = UpdateCompatibilityEvaluator.Evaluate(before, policy);
        if (decision.Disposition != UpdateCompatibilityDisposition.RequiresProductDatabaseMigration)
        {
            // No migration ran, so the migration part of the result is null, and callers read the
            // decision's disposition instead.
            return new InstalledProductDatabaseUpgradeResult(policy, decision, null);
        }

        var verifiedBundle = await _policySource.ForSource(_installedAssetsDirectory).DownloadMigrationBundleAsync(policy, cancellationToken).ConfigureAwait(false);
        ProductDatabaseMigrationResult migration;
        try
        {
            migration = await _migrationOrchestrator.ExecuteAsync(new ProductDatabaseMigrationRequest(policy.Version, before.CurrentVersion, policy.TargetProductSchema, verifiedBundle, true), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs whether ExecuteAsync succeeds, throws or is cancelled, so the downloaded
            // bundle does not stay on disk.
            TryDeleteTemporaryBundle(verifiedBundle);
        }

        var after = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        var afterDecision = UpdateCompatibilityEvaluator.Evaluate(after, policy);
        // Both checks are needed. A state the evaluator accepts still throws here if its version
        // is anything other than exactly TargetProductSchema.
        if (!afterDecision.IsSafe || after.CurrentVersion != policy.TargetProductSchema)
        {
            throw new InvalidOperationException($"Product DB startup migration did not reach the exact safe schema. Expected={policy.TargetProductSchema}, Actual={after.CurrentVersion}.");
        }

        return new InstalledProductDatabaseUpgradeResult(policy, afterDecision, migration);
    }
    private static void TryDeleteTemporaryBundle(string path)
    {
        // Errors are swallowed so that a failed delete inside the finally block cannot replace the
        // migration's own exception or result.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
