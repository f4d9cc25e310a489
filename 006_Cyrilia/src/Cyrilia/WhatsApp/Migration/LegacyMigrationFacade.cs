/*
 * Turns a legacy database into a migration plan that an operator reviews as a JSON file, then
 * applies that same file to the product database. Planning reads a legacy snapshot and builds the
 * plan with the product database fingerprint and a default calling code. Applying needs a file
 * from a planning run: its stored checksum must match a fresh hash of its contents, and a freshly
 * rebuilt plan must carry the same checksum.
 */
using Cyrilia.WhatsApp.Domain;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Migration;

public sealed class LegacyMigrationFacade
{
    private readonly string _legacyConnectionString;
    private readonly string _productConnectionString;
    /// <summary>
    /// Handed to the planner on every build, so planning and applying must use the same value or
    /// the rebuilt checksum can differ.
    /// </summary>
    private readonly string _defaultCountryCallingCode;

    public LegacyMigrationFacade(string legacyConnectionString, string productConnectionString, string defaultCountryCallingCode = "+967")
    {
        _legacyConnectionString = legacyConnectionString;
        _productConnectionString = productConnectionString;
        _defaultCountryCallingCode = defaultCountryCallingCode;
    }

    /// <summary>
    /// Checks the product database before any legacy reading, then writes the plan as indented JSON
    /// and returns counts plus the absolute report path.
    /// </summary>
    public async Task<LegacyMigrationSummary> CreatePlanAsync(string reportPath, CancellationToken cancellationToken)
    {
        var applier = new LegacyMigrationApplier();
        await applier.ValidateProductAsync(_productConnectionString, cancellationToken).ConfigureAwait(false);
        var plan = await BuildCurrentPlanAsync(cancellationToken).ConfigureAwait(false);
        var fullPath = Path.GetFullPath(reportPath);
        var parent = Path.GetDirectoryName(fullPath);
        // A path at a filesystem root has no parent directory, so nothing is created there.
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        File.WriteAllText(fullPath, JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true }));
        return Summary(plan, fullPath);
    }

    public async Task<LegacyMigrationExecutionSummary> ApplyReviewedPlanAsync(string reportPath, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(reportPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Reviewed Legacy migration plan was not found.", fullPath);
        }

        var reviewed = JsonSerializer.Deserialize<LegacyMigrationPlan>(File.ReadAllText(fullPath))
            ?? throw new InvalidOperationException("Reviewed Legacy migration plan is invalid.");
        // Rejects a file whose contents were edited after planning, since its recomputed hash no
        // longer matches the stored one.
        if (!string.Equals(reviewed.PlanSha256, LegacyMigrationPlan.ComputeHash(reviewed), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Reviewed Legacy migration plan checksum is invalid.");
        }

        var current = await BuildCurrentPlanAsync(cancellationToken).ConfigureAwait(false);
        // Comparing against a fresh rebuild catches legacy data that changed since review; the
        // reviewed object, not the rebuilt one, is then applied.
        if (!string.Equals(reviewed.PlanSha256, current.PlanSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Legacy source changed after plan review. Generate and review a new plan.");
        }

        var applied = await new LegacyMigrationApplier().ApplyAsync(reviewed, _productConnectionString, cancellationToken).ConfigureAwait(false);
        return new LegacyMigrationExecutionSummary(applied.MigrationRunId, applied.InsertedOrUpdated, applied.Unchanged, applied.WarningCount);
    }

    private async Task<LegacyMigrationPlan> BuildCurrentPlanAsync(CancellationToken cancellationToken)
    {
        var snapshot = await new LegacySnapshotReader().ReadAsync(_legacyConnectionString, cancellationToken).ConfigureAwait(false);
        return new LegacyMigrationPlanner().Build(snapshot, MigrationOptions.DatabaseFingerprint(_productConnectionString), _defaultCountryCallingCode);
    }

    /// <summary>
    /// The blocking count uses &gt;=, so any severity ranked above Blocking is counted too, while
    /// the review count matches only that one severity.
    /// </summary>
    private static LegacyMigrationSummary Summary(LegacyMigrationPlan plan, string path) => new(
        plan.PlanSha256,
        plan.Entities.Count,
        plan.Issues.Count(x => x.Severity == MigrationSeverity.RequiresOperatorReview),
        plan.Issues.Count(x => x.Severity >= MigrationSeverity.Blocking),
        plan.DeferredRowCounts,
        path);
}
