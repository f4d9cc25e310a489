/*
 * Classifies whether an update can run against the product database by comparing its current
 * schema version with the policy's minimum and target versions. The outcomes are blocked as too
 * old, blocked as an unsafe downgrade, migration required, or safe. Each result carries all three
 * versions and a readable reason.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Updates;

public static class UpdateCompatibilityEvaluator
{
    public static UpdateCompatibilityDecision Evaluate(ProductSchemaState state, UpdateCompatibilityPolicy policy)
    {
        Guard.NotNull(state, nameof(state));
        Guard.NotNull(policy, nameof(policy));
        // The policy is validated before its versions are compared, so an invalid policy fails
        // here and never yields a decision.
        policy.Validate();

        // The checks run in a fixed order. With minimum 3 and target 5, version 2 is too old, 6 is
        // a downgrade, 4 needs migration and 5 is safe.
        if (state.CurrentVersion < policy.MinProductSchema)
        {
            return new(UpdateCompatibilityDisposition.BlockedSchemaTooOld, state.CurrentVersion, policy.MinProductSchema, policy.TargetProductSchema,
                $"Product DB schema {state.CurrentVersion} is older than the minimum supported schema {policy.MinProductSchema} for {policy.Version}.");
        }
        if (state.CurrentVersion > policy.TargetProductSchema)
        {
            return new(UpdateCompatibilityDisposition.BlockedUnsafeDowngrade, state.CurrentVersion, policy.MinProductSchema, policy.TargetProductSchema,
                $"Product DB schema {state.CurrentVersion} is newer than target schema {policy.TargetProductSchema}; applying {policy.Version} would be an unsafe downgrade.");
        }
        if (state.CurrentVersion < policy.TargetProductSchema)
        {
            return new(UpdateCompatibilityDisposition.DatabaseMigrationRequired, state.CurrentVersion, policy.MinProductSchema, policy.TargetProductSchema,
                $"Update {policy.Version} requires Product DB schema {state.CurrentVersion} to be migrated to {policy.TargetProductSchema} by the target binaries before normal application use.");
        }

        // Reached only when the current version equals the target.
        return new(UpdateCompatibilityDisposition.Safe, state.CurrentVersion, policy.MinProductSchema, policy.TargetProductSchema,
            $"Product DB schema {state.CurrentVersion} is compatible with {policy.Version}.");
    }
}
