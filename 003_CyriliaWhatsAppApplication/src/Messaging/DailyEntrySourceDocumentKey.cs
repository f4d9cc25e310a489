/*
 * Names the source document behind a daily entry by source identity, schema and document key.
 * Validate enforces length limits and, for the Companies schema, a canonical positive integer key.
 * Fingerprint hashes the record's JSON form, so equal keys give equal bytes.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Compatibility;

public sealed record DailyEntrySourceDocumentKey(
    string SourceIdentity, ExchangeSchemaFlavor Schema, string DocumentKey)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(SourceIdentity) || SourceIdentity.Length > 64 ||
            !Enum.IsDefined(Schema) || string.IsNullOrWhiteSpace(DocumentKey) || DocumentKey.Length > 200)
            throw new ArgumentException("Invalid source document key.");
        // NumberStyles.None rejects signs and whitespace, and the round-trip check rejects leading
        // zeros: "007" parses to 7, but "7" differs from "007", so it throws.
        if (Schema == ExchangeSchemaFlavor.Companies && (!long.TryParse(DocumentKey,
            NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0 ||
            id.ToString(CultureInfo.InvariantCulture) != DocumentKey))
            throw new ArgumentException("Companies document key must be its canonical ID.");
    }

    /// <summary>The source document of a daily-entry row; null unless the row names its source
    /// identity, schema and document id.</summary>
    public static DailyEntrySourceDocumentKey? Of(DailyEntryCandidate entry) =>
        entry is { SourceIdentity: { } identity, SchemaFlavor: { } schema, SourceDocumentId: { } documentId }
            ? new(identity, schema, documentId.ToString(CultureInfo.InvariantCulture)) : null;

    /// <summary>
    /// The hash covers the serialized property names and values, so renaming a property or changing
    /// how the enum serializes changes every fingerprint. Validate is not called first.
    /// </summary>
    public byte[] Fingerprint() => CryptoCompat.Sha256(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
}
