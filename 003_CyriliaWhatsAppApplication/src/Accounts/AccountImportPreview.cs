/*
 * Validates and fingerprints account candidates read from an exchange source before they are
 * previewed and imported. AccountSourceIdentity turns normalized text into lowercase hex SHA-256
 * strings. Derive hashes the data source, database and schema into a source identity. A
 * candidate's fingerprint hashes its identity, schema, key, id, number and name. Preview items
 * pair a candidate with a status, and the import command carries the fingerprint alongside the
 * import fields.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record ExchangeAccountCandidate(
    string SourceIdentity,
    string SourceSchema,
    string SourceAccountKey,
    string SourceDisplayName,
    long ExchangeAccountId,
    string? AccountNumber,
    string? AccountName)
{
    /// <summary>
    /// The fingerprint is recomputed on every access, so any change to the number or name changes
    /// it. Extra whitespace, and the casing of identity and schema, do not change it.
    /// </summary>
    public string SnapshotFingerprint => AccountSourceIdentity.CreateSnapshotFingerprint(this);
}

public sealed record AccountImportPreviewItem(
    ExchangeAccountCandidate Candidate,
    AccountImportStatus Status,
    string ReasonCode,
    long? ExistingNotificationAccountId,
    byte[]? ExistingRowVersion)
{
    /// <summary>
    /// Only the New status allows import, whatever the reason code says.
    /// </summary>
    public bool CanImport => Status == AccountImportStatus.New;
}

public sealed record ImportNotificationAccountCommand(
    string SourceIdentity,
    string SourceSchema,
    string SourceAccountKey,
    string SourceSnapshotFingerprint,
    long ExchangeAccountId,
    string? AccountNumber,
    string? AccountName,
    bool IsEnabled,
    string OperatorName);

public static class AccountSourceIdentity
{
    public const string LegacyUnscoped = "LEGACY-UNSCOPED";
    public const string AccountSchema = "dbo.tblAccounts";

    public static string Derive(string? dataSource, string? database, string schema)
    {
        // Each part is trimmed and upper-cased before the parts are joined with newlines, so "srv
        // " and "SRV" derive the same identity. A null part counts as empty.
        string value = string.Join("\n",
            NormalizeIdentityPart(dataSource),
            NormalizeIdentityPart(database),
            NormalizeIdentityPart(schema));

        return Sha256(value);
    }

    public static string CreateSnapshotFingerprint(ExchangeAccountCandidate candidate)
    {
        // The account key is trimmed but keeps its case. A number or name that is null or blank
        // adds an empty segment.
        return Sha256(string.Join("\n",
            candidate.SourceIdentity.Trim().ToUpperInvariant(),
            candidate.SourceSchema.Trim().ToUpperInvariant(),
            candidate.SourceAccountKey.Trim(),
            candidate.ExchangeAccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            NormalizeNullable(candidate.AccountNumber),
            NormalizeNullable(candidate.AccountName)));
    }

    public static string? ValidateCandidate(ExchangeAccountCandidate candidate)
    {
        // The identity must be exactly the 64 hex digits that Derive produces. Checks run in
        // order, and the first failing code is returned.
        if (candidate.SourceIdentity.Length != 64 || !candidate.SourceIdentity.All(Uri.IsHexDigit))
            return "INVALID_SOURCE_IDENTITY";
        if (string.IsNullOrWhiteSpace(candidate.SourceSchema) || candidate.SourceSchema.Trim().Length > 128)
            return "INVALID_SOURCE_SCHEMA";
        if (string.IsNullOrWhiteSpace(candidate.SourceAccountKey) || candidate.SourceAccountKey.Trim().Length > 100)
            return "INVALID_SOURCE_KEY";
        // Lengths are measured after trimming, and a blank value counts as absent and passes.
        if (NormalizeNullable(candidate.AccountNumber)?.Length > 100)
            return "ACCOUNT_NUMBER_TOO_LONG";
        if (NormalizeNullable(candidate.AccountName)?.Length > 250)
            return "ACCOUNT_NAME_TOO_LONG";

        return null;
    }

    public static string? NormalizeNullable(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string NormalizeIdentityPart(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    private static string Sha256(string value)
    {
        using SHA256 sha = SHA256.Create();
        // Each hash byte becomes two lowercase hex digits, giving a 64-character string.
        return string.Concat(
            sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(x => x.ToString("x2")));
    }
}
