/*
 * Loads release compatibility policies and migration bundles for updates. LoadCurrent reads the
 * installed policy from the program folder and validates it. LoadTargetAsync reads a version's
 * policy from the configured source and passes the bytes and a detached signature to the verifier
 * before deserializing. DownloadMigrationBundleAsync validates a policy, fetches its bundle,
 * checks the SHA-256 and writes a temp copy. ForSource gives a new instance on another source that
 * keeps the same verifier.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public interface IUpdatePolicySignatureVerifier
{
    bool RequiresDetachedSignature { get; }
    void Verify(byte[] policyBytes, byte[] detachedSignature);
}

public interface IUpdateCompatibilityPolicySource
{
    UpdateCompatibilityPolicy LoadCurrent();
    IUpdateCompatibilityPolicySource ForSource(string source);
    Task<UpdateCompatibilityPolicy> LoadTargetAsync(string version, CancellationToken cancellationToken);
    Task<string> DownloadMigrationBundleAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken);
}

/// <summary>
/// The installed policy is cyrilia-release-policy.json beside the program; a target's is
/// cyrilia-release-policy.{version}.json in the update source (folder or URL), signed by a detached
/// CMS signature in the same name plus ".p7s". Downloaded bundles are SHA-256 checked temp copies.
/// </summary>
public sealed class UpdateCompatibilityPolicySource(string source, IUpdatePolicySignatureVerifier verifier) : IUpdateCompatibilityPolicySource
{
    private const string PolicyFile = "cyrilia-release-policy.json";
    /// <summary>
    /// Shared by every instance, including those made by ForSource.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public UpdateCompatibilityPolicy LoadCurrent()
    {
        var policy = JsonSerializer.Deserialize<UpdateCompatibilityPolicy>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, PolicyFile)), JsonOptions)
            ?? throw new InvalidOperationException("Installed release policy is invalid.");
        policy.Validate();
        return policy;
    }

    public IUpdateCompatibilityPolicySource ForSource(string source) => new UpdateCompatibilityPolicySource(source, verifier);

    public async Task<UpdateCompatibilityPolicy> LoadTargetAsync(string version, CancellationToken cancellationToken)
    {
        var name = $"cyrilia-release-policy.{version}.json";
        var bytes = await ReadAsync(name, cancellationToken).ConfigureAwait(false);
        // When the verifier needs no detached signature, no .p7s is read and Verify gets an empty
        // array.
        var signature = verifier.RequiresDetachedSignature ? await ReadAsync(name + ".p7s", cancellationToken).ConfigureAwait(false) : [];
        verifier.Verify(bytes, signature);
        // Deserializing only after Verify means unverified bytes never become a policy. This path
        // does not call Validate; DownloadMigrationBundleAsync does.
        return JsonSerializer.Deserialize<UpdateCompatibilityPolicy>(bytes, JsonOptions)
            ?? throw new CryptographicException("Signed update policy is empty.");
    }

    public async Task<string> DownloadMigrationBundleAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken)
    {
        policy.Validate();
        var bytes = await ReadAsync(policy.MigrationBundleFile!, cancellationToken).ConfigureAwait(false);
        // The hex digest is compared ignoring case, so an upper- or lowercase hash in the policy
        // both match.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(policy.MigrationBundleSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Migration bundle SHA-256 does not match the update policy.");
        // The 32-character random prefix keeps downloads of the same bundle from overwriting each
        // other; the caller gets the path and owns the file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + policy.MigrationBundleFile);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Only absolute http or https sources go over HTTP; anything else, including relative paths,
    /// is read as a folder. A trailing slash is forced before resolving the name, so the last
    /// folder segment of the source is kept rather than replaced.
    /// </summary>
    private Task<byte[]> ReadAsync(string name, CancellationToken cancellationToken)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? Http.GetByteArrayAsync(new Uri(new Uri(source.TrimEnd('/') + "/"), name), cancellationToken)
            : File.ReadAllBytesAsync(Path.Combine(source, name), cancellationToken);
}
