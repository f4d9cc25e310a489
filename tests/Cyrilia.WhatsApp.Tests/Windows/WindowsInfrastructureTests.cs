/*
 * Checks the Windows-side infrastructure: licence loading with and without enforcement, resolving
 * the data root from an environment variable, and loading an update policy that needs a detached
 * CMS signature. Each test gets its own unique temporary folder, created in the constructor and
 * deleted on dispose. The signature test signs with a certificate it creates itself. It then
 * tampers with the signed content in one case to show the load fails.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cyrilia.WhatsApp.Infrastructure.Windows;
using Cyrilia.WhatsApp.Infrastructure.Windows.Security;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Windows;

public sealed class WindowsInfrastructureTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps parallel or repeated runs from sharing a folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cyrilia-win-" + Guid.NewGuid().ToString("N"));

    public WindowsInfrastructureTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void Missing_licence_allows_use_only_without_enforcement(bool enforce, bool allowed)
    {
        // The folder holds no licence file, so the state is Missing. Use is still allowed when the
        // licence is not enforced.
        var licence = ProductLicenseVerifier.Load(_root, enforce);
        Assert.Equal(ProductLicenseState.Missing, licence.State);
        Assert.Equal(allowed, licence.OperationalUseAllowed);
    }

    [Fact]
    public void Unsigned_licence_document_is_invalid_and_blocks_enforced_use()
    {
        Directory.CreateDirectory(Path.Combine(_root, "License"));
        // Valid JSON with a good date window but no signature is still Invalid.
        File.WriteAllText(Path.Combine(_root, "License", "cyrilia.license"),
            """{"product":"Cyrilia.WhatsApp","notBeforeUtc":"2000-01-01T00:00:00Z","expiresUtc":"2999-01-01T00:00:00Z"}""");
        var licence = ProductLicenseVerifier.Load(_root, enforce: true);
        Assert.Equal(ProductLicenseState.Invalid, licence.State);
        Assert.False(licence.OperationalUseAllowed);
    }

    [Fact]
    public void Data_root_comes_from_the_environment_and_must_be_absolute()
    {
        // Environment variables are process-wide, so the old value is saved and restored in
        // finally. Otherwise it would leak into other tests.
        var previous = Environment.GetEnvironmentVariable(CyriliaProgramPaths.DataRootEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable(CyriliaProgramPaths.DataRootEnvironmentVariable, _root);
            // Resolving also creates the License and offline-bundle folders under the root.
            var paths = CyriliaProgramPaths.Resolve();
            Assert.Equal(_root, paths.RootDirectory);
            Assert.True(Directory.Exists(Path.Combine(_root, "License")));
            Assert.True(Directory.Exists(paths.OfflineBundlesDirectory));
            // A relative data root is rejected with InvalidOperationException.
            Environment.SetEnvironmentVariable(CyriliaProgramPaths.DataRootEnvironmentVariable, "relative/root");
            Assert.Throws<InvalidOperationException>(() => CyriliaProgramPaths.Resolve());
        }
        finally
        {
            Environment.SetEnvironmentVariable(CyriliaProgramPaths.DataRootEnvironmentVariable, previous);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Target_policy_loads_only_with_an_intact_publisher_signature(bool tampered)
    {
        // A throwaway publisher: the verifier is given this certificate's path, nothing else trusts it.
        using var key = RSA.Create(2048);
        // Self-signed and valid from a day ago to a day ahead, so the validity window does not
        // fail the signature.
        using var publisher = new CertificateRequest("CN=Test publisher", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificatePath = Path.Combine(_root, "publisher.cer");
        File.WriteAllBytes(certificatePath, publisher.Export(X509ContentType.Cert));
        // Builds the policy JSON with only the target schema varying. The hash is a fixed
        // placeholder of 64 characters.
        static byte[] Policy(int target) => Encoding.UTF8.GetBytes(
            $$"""{"version":"2.0.0","minProductSchema":1,"targetProductSchema":{{target}},"migrationBundleFile":"m.zip","migrationBundleSha256":"{{new string('a', 64)}}"}""");
        // A detached signature covers the bytes of Policy(2) without embedding them, so the .p7s
        // is checked against the separate JSON file.
        var cms = new SignedCms(new ContentInfo(Policy(2)), detached: true);
        // Only the signer's certificate is embedded in the signature.
        cms.ComputeSignature(new CmsSigner(publisher) { IncludeOption = X509IncludeOption.EndCertOnly });
        File.WriteAllBytes(Path.Combine(_root, "cyrilia-release-policy.2.0.0.json.p7s"), cms.Encode());
        // Tampering writes target 3 beside a signature made over target 2, so the bytes no longer
        // match.
        File.WriteAllBytes(Path.Combine(_root, "cyrilia-release-policy.2.0.0.json"), Policy(tampered ? 3 : 2));

        // The source looks up the policy and its .p7s by version in the given folder, verifying
        // against the publisher certificate file.
        var source = new UpdateCompatibilityPolicySource(_root, new CmsUpdatePolicySignatureVerifier(certificatePath));

        // A broken signature surfaces as a CryptographicException from loading, never as a loaded
        // policy.
        if (tampered)
            await Assert.ThrowsAnyAsync<CryptographicException>(() => source.LoadTargetAsync("2.0.0", CancellationToken.None));
        else
            Assert.Equal(2, (await source.LoadTargetAsync("2.0.0", CancellationToken.None)).TargetProductSchema);
    }
}
