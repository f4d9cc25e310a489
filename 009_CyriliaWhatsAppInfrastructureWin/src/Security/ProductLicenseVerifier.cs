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
    /// <summary>
    /// Features are copied into a case-insensitive set, so a lookup for "Export" matches a licence
    /// listing "export".
    /// </summary>
    private static ProductLicenseSnapshot Snapshot(ProductLicenseState state, string message, LicenseDocument document)
        => new(state, true, message, document.LicenseId, document.CustomerId, document.ExpiresUtc.ToUniversalTime(), document.Channel, new HashSet<string>(document.Features, StringComparer.OrdinalIgnoreCase));

    private static ProductLicenseSnapshot Invalid(ProductLicenseState state, string message)
        => new(state, true, message, null, null, null, null, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Produces lowercase hex, two characters per byte, so a SHA-256 digest is always 64
    /// characters.
    /// </summary>
    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(bytes).Select(x => x.ToString("x2")));
    }
    /// <summary>
    /// Once the lengths match, every byte is compared, so the time taken does not depend on where
    /// the first difference falls.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var a = Encoding.ASCII.GetBytes(left); var b = Encoding.ASCII.GetBytes(right);
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
    private sealed record LicenseDocument(string Product,string LicenseId,string CustomerId,DateTime NotBeforeUtc,DateTime ExpiresUtc,string Channel,string[] Features,string MachineIdSha256);
}
