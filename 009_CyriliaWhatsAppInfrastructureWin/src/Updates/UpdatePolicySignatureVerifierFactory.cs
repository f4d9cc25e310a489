/*
 * Chooses how update policies are checked and supplies the checkers. The application path reads a
 * certificate file named by an environment variable, falling back to one beside the application,
 * and returns a CMS verifier pinned to that certificate, or a verifier that rejects every policy
 * when the file is absent. A separate entry point returns a verifier that accepts any input, but
 * only when another environment variable is set to exactly YES.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public static class UpdatePolicySignatureVerifierFactory
{
    public static IUpdatePolicySignatureVerifier CreateForApplication()
    {
        // An explicit path that is set but does not exist does not fall back to the default; the
        // explicit file is then reported as missing.
        var explicitPath = Environment.GetEnvironmentVariable("CYRILIA_UPDATE_PUBLISHER_CERT")?.Trim();
        var defaultPath = Path.Combine(AppContext.BaseDirectory, "cyrilia-update-publisher.cer");
        var path = string.IsNullOrWhiteSpace(explicitPath) ? defaultPath : explicitPath;
        // A missing certificate does not make the factory throw; instead every later Verify call
        // fails.
        if (!File.Exists(path)) return new MissingTrustAnchorUpdatePolicySignatureVerifier(path);

        return new CmsUpdatePolicySignatureVerifier(path);
    }

    public static IUpdatePolicySignatureVerifier CreateForExplicitE2E()
    {
        // Ordinal and untrimmed, so "yes" or " YES" does not enable it.
        if (!string.Equals(Environment.GetEnvironmentVariable("CYRILIA_UPDATE_E2E"), "YES", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Unsigned update verification is restricted to the explicitly armed update E2E harness.");
        }

        return AllowUnsignedUpdatePolicyVerifier.Instance;
    }
}

public sealed class CmsUpdatePolicySignatureVerifier : IUpdatePolicySignatureVerifier
{
    private readonly X509Certificate2 _trustedPublisher;
    /// <summary>
    /// Lower-case hex SHA-256 of the certificate's raw encoded bytes, 64 characters, used to match
    /// the signer by exact certificate rather than by name.
    /// </summary>
    private readonly string _trustedCertificateSha256;

    public bool RequiresDetachedSignature => true;

    public CmsUpdatePolicySignatureVerifier(string trustedCertificatePath)
    {
        if (string.IsNullOrWhiteSpace(trustedCertificatePath))
            throw new ArgumentException("Trusted publisher certificate path is required.", nameof(trustedCertificatePath));

        var full = Path.GetFullPath(trustedCertificatePath);
        if (!File.Exists(full))
            throw new FileNotFoundException("Trusted update publisher certificate was not found.", full);

        _trustedPublisher = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(full));
        _trustedCertificateSha256 = Sha256Hex(_trustedPublisher.RawData);
    }

    public void Verify(byte[] policyBytes, byte[] detachedSignature)
    {
        if (policyBytes.Length == 0)
            throw new CryptographicException("Update policy is empty.");
        if (detachedSignature.Length == 0)
            throw new CryptographicException("Detached update policy signature is empty.");

        var cms = new SignedCms(new ContentInfo(policyBytes), detached: true);
        cms.Decode(detachedSignature);
        // verifySignatureOnly checks the signature against the signer's certificate without
        // building or validating a chain, so the signer is accepted only through the hash
        // comparison below.
        cms.CheckSignature(verifySignatureOnly: true);
        if (cms.SignerInfos.Count != 1)
            throw new CryptographicException("Update policy must have exactly one authorized signer.");

        // The signer's certificate is null when the signature does not carry it; that case is
        // rejected.
        var signer = cms.SignerInfos[0].Certificate ??
                     throw new CryptographicException("Update policy signer certificate is missing.");
        if (!Sha256Hex(signer.RawData).Equals(_trustedCertificateSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Update policy was not signed by the trusted Cyrilia publisher.");

        // After the hash match, the pinned certificate is the signer's own, so this checks its
        // validity window against the current UTC time.
        var now = DateTime.UtcNow;
        if (now < _trustedPublisher.NotBefore.ToUniversalTime() ||
            now > _trustedPublisher.NotAfter.ToUniversalTime())
        {
            throw new CryptographicException("Trusted Cyrilia update publisher certificate is not currently valid.");
        }
    }

    private static string Sha256Hex(byte[] value)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(value).Select(item => item.ToString("x2")));
    }
}

internal sealed class MissingTrustAnchorUpdatePolicySignatureVerifier(string expectedPath)
    : IUpdatePolicySignatureVerifier
{
    public bool RequiresDetachedSignature => true;

    public void Verify(byte[] policyBytes, byte[] detachedSignature)
    {
        // Only the file name appears in the message, not the full path.
        throw new CryptographicException(
            "Trusted Cyrilia update publisher certificate is not installed: " + Path.GetFileName(expectedPath) + ".");
    }
}

internal sealed class AllowUnsignedUpdatePolicyVerifier : IUpdatePolicySignatureVerifier
{
    /// <summary>
    /// Single shared instance; the private constructor prevents any other.
    /// </summary>
    public static AllowUnsignedUpdatePolicyVerifier Instance { get; } = new();

    private AllowUnsignedUpdatePolicyVerifier()
    {
    }

    /// <summary>
    /// No detached signature is requested, and Verify returns without checking anything.
    /// </summary>
    public bool RequiresDetachedSignature => false;

    public void Verify(byte[] policyBytes, byte[] detachedSignature)
    {
    }
}
