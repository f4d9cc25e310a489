/*
 * Immutable document content, whose title, subtitle and footer can be replaced through a design.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

public sealed record StructuredDocument(
    string Title, string? Subtitle,
    IReadOnlyList<DocumentSection> Sections,
    IReadOnlyList<DocumentTable> Tables,
    string? Footer,
    string? QrPayloadText = null);
