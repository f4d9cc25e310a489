/*
 * Brings the installed product database to the schema an update policy targets, migrating only
 * when compatibility evaluation asks for it. EvaluateAndUpgradeAsync reads the current schema
 * state and evaluates it against the policy. When a migration is required, it fetches a bundle
 * through the policy source bound to the installed assets folder, runs the orchestrator and
 * deletes the bundle file. It then re-reads the state to confirm the outcome.
 */
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

/// <summary>
/// Migration is null when no migration ran, and Decision is then the evaluation of the untouched
/// schema.
/// </summary>
public sealed record InstalledProductDatabaseUpgradeResult(
    UpdateCompatibilityPolicy Policy,
    UpdateCompatibilityDecision Decision,
    ProductDatabaseMigrationResult? Migration)
{
    public bool Migrated => Migration is not null;
}

public sealed class InstalledProductDatabaseUpgradeCoordinator
{
    private readonly IProductSchemaStateProvider _schemaStateProvider;
    private readonly IUpdateCompatibilityPolicySource _policySource;
    private readonly IProductDatabaseMigrationOrchestrator _migrationOrchestrator;
    /// <summary>
    /// This is stored as a full path; the constructor refuses a blank value.
    /// </summary>
    private readonly string _installedAssetsDirectory;

    public InstalledProductDatabaseUpgradeCoordinator(
        IProductSchemaStateProvider schemaStateProvider,
        IUpdateCompatibilityPolicySource policySource,
        IProductDatabaseMigrationOrchestrator migrationOrchestrator,
        string installedAssetsDirectory)
    {
        _schemaStateProvider = schemaStateProvider;
        _policySource = policySource;
        _migrationOrchestrator = migrationOrchestrator;
        if (string.IsNullOrWhiteSpace(installedAssetsDirectory)) throw new ArgumentException("Installed assets directory is required.", nameof(installedAssetsDirectory));
        _installedAssetsDirectory = Path.GetFullPath(installedAssetsDirectory);
    }

    public async Task<InstalledProductDatabaseUpgradeResult> EvaluateAndUpgradeAsync(
        UpdateCompatibilityPolicy policy,
        CancellationToken cancellationToken)
    {
        Guard.NotNull(policy, nameof(policy));
        // The policy is validated before any database read, so an invalid policy throws without
        // touching schema state.
        policy.Validate();
        var before = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        var decision = UpdateCompatibilityEvaluator.Evaluate(before, policy);
        // Any other disposition, whether or not it is safe, returns at once with the first
        // decision. Callers must inspect Decision to tell those outcomes apart.
        if (decision.Disposition != UpdateCompatibilityDisposition.DatabaseMigrationRequired)
            return new InstalledProductDatabaseUpgradeResult(policy, decision, null);
        // The bundle is fetched only on the migration path. The finally block deletes this file
        // whether the migration succeeds or throws.
        var verifiedBundle = await _policySource.ForSource(_installedAssetsDirectory)
            .DownloadMigrationBundleAsync(policy, cancellationToken).ConfigureAwait(false);
        ProductDatabaseMigrationResult migration;
        try
        {
            migration = await _migrationOrchestrator.ExecuteAsync(
                new ProductDatabaseMigrationRequest(
                    policy.Version,
                    before.CurrentVersion,
                    policy.TargetProductSchema,
                    verifiedBundle,
                    true),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            TryDeleteTemporaryBundle(verifiedBundle);
        }
        // Re-reading after migration checks the database state itself instead of relying on the
        // orchestrator's returned result.
        var after = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        var afterDecision = UpdateCompatibilityEvaluator.Evaluate(after, policy);
        // Both conditions must hold. An after-state one step past the target throws even if it
        // evaluates as safe, and one at the target that evaluates unsafe also throws.
        if (!afterDecision.IsSafe || after.CurrentVersion != policy.TargetProductSchema)
            throw new InvalidOperationException(
                $"Product DB startup migration did not reach the exact safe schema. Expected={policy.TargetProductSchema}, Actual={after.CurrentVersion}.");
        return new InstalledProductDatabaseUpgradeResult(policy, afterDecision, migration);
    }

    private static void TryDeleteTemporaryBundle(string path)
    {
        // Swallowing errors here keeps a failed delete from replacing the migration's own
        // exception inside the finally block.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* Cleanup failures are ignored. */ }
    }
}
