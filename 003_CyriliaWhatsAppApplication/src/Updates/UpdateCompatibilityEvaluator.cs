/*
 * Classifies the installed product database schema against an update's supported range. Checks run
 * in a fixed order: too old, then newer than target, then older than target, and otherwise safe.
 * With minimum 3 and target 5, a current schema of 2 is blocked, 6 is an unsafe downgrade, 4 needs
 * migration and 5 is safe.
 */
namespace Cyrilia.WhatsApp.Application.Updates;

using Cyrilia.WhatsApp.Compatibility;

public static class UpdateCompatibilityEvaluator
{
    public static UpdateCompatibilityDecision Evaluate(
        ProductSchemaState state,
        UpdateCompatibilityPolicy policy)
    {
        Guard.NotNull(state, nameof(state));
        Guard.NotNull(policy, nameof(policy));
        // Runs before any comparison, so the range bounds are only read after the policy's own
        // checks.
        policy.Validate();
        // Must stay ahead of the migration check. A schema below the minimum would otherwise also
        // satisfy "below target" and be reported as migratable.
        if (state.CurrentVersion < policy.MinProductSchema)
        {
            return new UpdateCompatibilityDecision(
                UpdateCompatibilityDisposition.BlockedSchemaTooOld,
                state.CurrentVersion,
                policy.MinProductSchema,
                policy.TargetProductSchema,
                $"Product DB schema {state.CurrentVersion} is older than the minimum supported schema {policy.MinProductSchema} for {policy.Version}.");
        }

        // A database already past the target would be rolled back by this update, so it is blocked
        // rather than migrated.
        if (state.CurrentVersion > policy.TargetProductSchema)
        {
            return new UpdateCompatibilityDecision(
                UpdateCompatibilityDisposition.BlockedUnsafeDowngrade,
                state.CurrentVersion,
                policy.MinProductSchema,
                policy.TargetProductSchema,
                $"Product DB schema {state.CurrentVersion} is newer than target schema {policy.TargetProductSchema}; applying {policy.Version} would be an unsafe downgrade.");
        }

        if (state.CurrentVersion < policy.TargetProductSchema)
        {
            return new UpdateCompatibilityDecision(
                UpdateCompatibilityDisposition.DatabaseMigrationRequired,
                state.CurrentVersion,
                policy.MinProductSchema,
                policy.TargetProductSchema,
                $"Update {policy.Version} requires Product DB schema {state.CurrentVersion} to be migrated to {policy.TargetProductSchema} by the target binaries before normal application use.");
        }

        // Reached only when the current schema equals the target.
        return new UpdateCompatibilityDecision(
            UpdateCompatibilityDisposition.Safe,
            state.CurrentVersion,
            policy.MinProductSchema,
            policy.TargetProductSchema,
            $"Product DB schema {state.CurrentVersion} is compatible with {policy.Version}.");
    }
}
