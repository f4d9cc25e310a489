/*
 * Decides whether the program may be used operationally by checking an installed licence file.
 * Load builds the path under the data root and asks Read for a snapshot, then sets
 * OperationalUseAllowed from the enforce flag. Read decodes a CMS envelope and verifies its
 * signature. It then matches the signer certificate against a certificate file in the program's
 * base directory, checks the JSON fields, the machine hash and the validity window, and stops at
 * the first failed check. Each outcome comes back as a snapshot from Snapshot or Invalid, not as
 * an exception.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Security;

public static class ProductLicenseVerifier
{
    private const string ProductName = "Cyrilia.WhatsApp";
    private const string LicenseFileName = "cyrilia.license";
    private const string PublisherCertificateFileName = "cyrilia-license-publisher.cer";

    /// <summary>
    /// Reads &lt;data root&gt;/License/cyrilia.license: a CMS-signed JSON licence document whose
    /// signer must be the publisher certificate shipped beside the program. With enforcement on,
    /// only a Valid licence allows operational use.
    /// </summary>
    public static ProductLicenseSnapshot Load(string dataRoot, bool enforce)
    {
        var snapshot = Read(Path.Combine(dataRoot, "License", LicenseFileName));
        // With enforce false every state, even Missing, allows use; with enforce true only Valid
        // does, so an Expired licence gives false.
        return snapshot with { OperationalUseAllowed = !enforce || snapshot.State == ProductLicenseState.Valid };
    }

    private static ProductLicenseSnapshot Read(string path)
    {
        if (!File.Exists(path)) return Invalid(ProductLicenseState.Missing, "No licence file is installed.");
        var cms = new SignedCms();
        LicenseDocument? document;
        try
        {
            cms.Decode(File.ReadAllBytes(path));
            // verifySignatureOnly checks the signature against the embedded signer certificate
            // without building its chain; trust comes later from the hash comparison with the
            // shipped publisher certificate.
            cms.CheckSignature(verifySignatureOnly: true);
            // Deserializing inside the try lets malformed JSON share the catch below; a JSON
            // literal null gives a null document, which is rejected further down.
            document = JsonSerializer.Deserialize<LicenseDocument>(cms.ContentInfo.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            return Invalid(ProductLicenseState.Invalid, "The licence file is not a signed licence document.");
        }

        // Without the publisher certificate (a development build) no licence can be trusted.
        var publisherPath = Path.Combine(AppContext.BaseDirectory, PublisherCertificateFileName);
        if (!File.Exists(publisherPath))
            return Invalid(ProductLicenseState.DevelopmentIncomplete, "The licence publisher certificate is not installed with this build.");
        // Exactly one signer is accepted, and its certificate must be byte-identical to the
        // shipped file, compared as hex SHA-256 strings.
        if (cms.SignerInfos.Count != 1 || cms.SignerInfos[0].Certificate is not { } signer
            || !FixedEquals(Sha256(signer.RawData), Sha256(File.ReadAllBytes(publisherPath))))
            return Invalid(ProductLicenseState.Invalid, "The licence was not signed by the Cyrilia publisher.");
        if (document is null || document.Features is null || string.IsNullOrWhiteSpace(document.LicenseId)
            || string.IsNullOrWhiteSpace(document.CustomerId) || string.IsNullOrWhiteSpace(document.MachineIdSha256)
            || !string.Equals(document.Product, ProductName, StringComparison.Ordinal))
            return Invalid(ProductLicenseState.Invalid, "The licence is not for this product.");
        var machineId = MachineId();
        // The stored hash is trimmed and lower-cased to match the lower-case hex from Sha256; on a
        // system other than Windows machineId is null, so every licence is rejected.
        if (machineId is null || !FixedEquals(Sha256(Encoding.UTF8.GetBytes(machineId)), document.MachineIdSha256.Trim().ToLowerInvariant()))
            return Invalid(ProductLicenseState.Invalid, "The licence is not for this machine.");
        var now = DateTime.UtcNow;
        // Both bounds are inclusive, so a check at exactly NotBeforeUtc or ExpiresUtc is still
        // Valid; ToUniversalTime treats a date given without an offset as local time.
        if (now < document.NotBeforeUtc.ToUniversalTime()) return Snapshot(ProductLicenseState.NotYetValid, "The licence is not valid yet.", document);
        if (now > document.ExpiresUtc.ToUniversalTime()) return Snapshot(ProductLicenseState.Expired, "The licence has expired.", document);
        return Snapshot(ProductLicenseState.Valid, "The licence is valid.", document);
    }

    /// <summary>
    /// The Windows MachineGuid, trimmed and lower-case; null on other systems.
    /// </summary>
    private static string? MachineId()
        => OperatingSystem.IsWindows()
            ? (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string)?.Trim().ToLowerInvariant()
            : null;

    /// <summary>
    /// Features go into a case-insensitive set, so feature lookups ignore casing and names
    /// differing only by case collapse into one entry.
    /// </summary>
    private static ProductLicenseSnapshot Snapshot(ProductLicenseState state, string message, LicenseDocument document)
        => new(state, true, message, document.LicenseId, document.CustomerId, document.ExpiresUtc.ToUniversalTime(), document.Channel, new HashSet<string>(document.Features, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Failure snapshots carry no licence details and an empty, case-insensitive feature set.
    /// </summary>
    private static ProductLicenseSnapshot Invalid(ProductLicenseState state, string message)
        => new(state, true, message, null, null, null, null, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Yields 64 lower-case hex characters, the form FixedEquals compares and the form
        // MachineIdSha256 is normalised to.
        return string.Concat(sha.ComputeHash(bytes).Select(x => x.ToString("x2")));
    }
    /// <summary>
    /// Every byte pair is XORed into diff, so the loop runs over the full length wherever the first
    /// difference lies; only a length mismatch returns early.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var a = Encoding.ASCII.GetBytes(left); var b = Encoding.ASCII.GetBytes(right);
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
    /// <summary>
    /// Bound through its constructor from the licence JSON, with property names matched
    /// case-insensitively.
    /// </summary>
    private sealed record LicenseDocument(string Product,string LicenseId,string CustomerId,DateTime NotBeforeUtc,DateTime ExpiresUtc,string Channel,string[] Features,string MachineIdSha256);
}
