/*
 * The codec turns contact-card fields into JSON and back with default System.Text.Json options.
 */
using System.Text.Json;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Contact-card fields kept as JSON in an attachment's MetadataText.
/// </summary>
public sealed record OutboundVCardMetadata(string? Name, string? ContactNumber, string? WelcomeMessage);

public static class OutboundVCardMetadataCodec
{
    public static string Serialize(OutboundVCardMetadata metadata) => JsonSerializer.Serialize(metadata);

    /// <summary>
    /// Null or whitespace text and JSON null all give a record with every field null; malformed
    /// JSON throws JsonException.
    /// </summary>
    public static OutboundVCardMetadata Deserialize(string? text) =>
        (string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<OutboundVCardMetadata>(text)) ?? new(null, null, null);
}
