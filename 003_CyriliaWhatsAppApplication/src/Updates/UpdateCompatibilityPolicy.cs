/*
 * Checks update release metadata before an update is activated, and carries the outcome of a
 * schema compatibility check. Validate covers the version, the schema range, and the migration
 * bundle's file name and hash. ValidateTargetEnvelope runs Validate first, then checks the package
 * id, channel, runtime lane, package file and hash. Each rule throws InvalidOperationException on
 * its first failure, so a caller sees one problem at a time.
 */
using System.IO;
using System.Linq;

namespace Cyrilia.WhatsApp.Application.Updates;

/// <summary>
/// Release metadata describing expected/min/target product schema for an update.
/// </summary>
public sealed record UpdateCompatibilityPolicy(
    string Version,
    int MinProductSchema,
    int TargetProductSchema,
    string? MigrationBundleFile = null,
    string? MigrationBundleSha256 = null,
    string? PackageId = null,
    string? Channel = null,
    string? RuntimeLane = null,
    string? PackageFile = null,
    string? PackageSha256 = null)
{
    /// <summary>
    /// Fails fast on obviously wrong release metadata before activation.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Version))
        {
            throw new System.InvalidOperationException("Update compatibility policy Version is required.");
        }

        if (MinProductSchema < 1)
        {
            throw new System.InvalidOperationException("MinProductSchema must be >= 1.");
        }

        // Equal values pass: Min 3 with Target 3 is an update with no schema change, while Min 3
        // with Target 2 throws.
        if (TargetProductSchema < MinProductSchema)
        {
            throw new System.InvalidOperationException("TargetProductSchema must be >= MinProductSchema.");
        }

        // Path.GetFileName strips any directory part, so a value passes only when it equals its
        // own file name: "bundle.sql" passes, "sub/bundle.sql" fails.
        if (string.IsNullOrWhiteSpace(MigrationBundleFile)
            || !string.Equals(Path.GetFileName(MigrationBundleFile), MigrationBundleFile, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("MigrationBundleFile must be a safe file name for installation and update provisioning.");
        }

        if (!IsSha256(MigrationBundleSha256))
        {
            throw new System.InvalidOperationException("MigrationBundleSha256 must be a 64-character SHA-256 hex string for installation and update provisioning.");
        }
    }

    /// <summary>
    /// Validates the policy plus the package envelope of a target update.
    /// </summary>
    public void ValidateTargetEnvelope()
    {
        Validate();

        if (string.IsNullOrWhiteSpace(PackageId))
        {
            throw new System.InvalidOperationException("PackageId is required in a target update policy.");
        }

        // String != is ordinal and case-sensitive, so "Stable" is rejected.
        if (string.IsNullOrWhiteSpace(Channel)
            || (Channel != "stable" && Channel != "pilot" && Channel != "beta"))
        {
            throw new System.InvalidOperationException("Channel must be stable, pilot, or beta.");
        }

        // A null RuntimeLane matches neither literal and so throws here as well.
        if (RuntimeLane != "legacy-net462" && RuntimeLane != "modern-net10")
        {
            throw new System.InvalidOperationException("RuntimeLane must identify the legacy or modern release lane.");
        }

        if (string.IsNullOrWhiteSpace(PackageFile)
            || !string.Equals(Path.GetFileName(PackageFile), PackageFile, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("PackageFile must be a safe file name.");
        }

        if (!IsSha256(PackageSha256))
        {
            throw new System.InvalidOperationException("PackageSha256 must be a 64-character SHA-256 hex string.");
        }
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both upper- and lower-case hex. A 64-character digest therefore
    /// passes in either case, while 63 characters or one 'g' fails.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Length == 64
               && value.All(System.Uri.IsHexDigit);
    }
}

public sealed record UpdateCompatibilityDecision(
    UpdateCompatibilityDisposition Disposition,
    int CurrentProductSchema,
    int MinProductSchema,
    int TargetProductSchema,
    string Message)
{
    /// <summary>
    /// Every disposition other than Safe makes this false.
    /// </summary>
    public bool IsSafe => Disposition == UpdateCompatibilityDisposition.Safe;
}
