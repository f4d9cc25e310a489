/*
 * Reads a JSON release policy from the assets directory and rejects it unless its version, schema
 * range, bundle file name and SHA-256 digest are well-formed. A later call to
 * VerifyLocalMigrationBundle on the returned policy hashes the named bundle in that directory,
 * checks it against the pinned digest and returns the bundle's full path.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace Cyrilia.WhatsApp.ProductDbInstaller;

/// <summary>Loads the checksum-pinned release policy from the product assets directory.</summary>
internal sealed class InstallerReleasePolicy
{
    public string Version { get; set; } = string.Empty;
    public int MinProductSchema { get; set; }
    public int TargetProductSchema { get; set; }
    public string MigrationBundleFile { get; set; }
    public string MigrationBundleSha256 { get; set; }

    public static InstallerReleasePolicy Load(string assetsDirectory)
    {
        var path = Path.Combine(Path.GetFullPath(assetsDirectory), "cyrilia-release-policy.json");
        if (!File.Exists(path)) throw new InvalidOperationException("Installed Product DB release policy is missing.");
        var policy = JsonSerializer.Deserialize<InstallerReleasePolicy>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Installed Product DB release policy is invalid.");
        var bundleFile = policy.MigrationBundleFile; var digest = policy.MigrationBundleSha256;
        // Schemas must satisfy 1 ≤ Min ≤ Target, so Min 2 with Target 1 fails. The bundle must be
        // a bare name: "sub/x.zip" fails because GetFileName returns "x.zip". The digest must be
        // exactly 64 hex characters.
        if (string.IsNullOrWhiteSpace(policy.Version) || policy.MinProductSchema < 1
            || policy.TargetProductSchema < policy.MinProductSchema || string.IsNullOrWhiteSpace(bundleFile)
            || Path.GetFileName(bundleFile) != bundleFile || string.IsNullOrWhiteSpace(digest)
            || digest.Length != 64 || !digest.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Installed Product DB release policy is invalid.");
        }

        return policy;
    }

    public string VerifyLocalMigrationBundle(string assetsDirectory)
    {
        var path = Path.Combine(Path.GetFullPath(assetsDirectory), MigrationBundleFile);
        if (!File.Exists(path)) throw new InvalidOperationException("Installed Product DB migration bundle is missing.");

        using var input = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Each of the 32 hash bytes becomes two lowercase hex characters, giving 64; the
        // comparison ignores case, so an uppercase pinned digest still matches.
        var actual = string.Concat(sha.ComputeHash(input).Select(value => value.ToString("x2")));
        if (!actual.Equals(MigrationBundleSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Installed Product DB migration bundle checksum is invalid.");
        return path;
    }
}
