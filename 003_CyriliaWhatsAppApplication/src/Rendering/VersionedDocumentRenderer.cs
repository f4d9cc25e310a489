/*
 * Renders a structured document with a resolved template design, or with the caller's fallback
 * options when none resolves, and pairs the bytes with the template version used. RenderAsync
 * validates the report code and resolves the template live, then delegates to RenderFrozenAsync,
 * which callers may invoke directly with a resolution made earlier.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

using Cyrilia.WhatsApp.Application.Ports;

/// <summary>Carrier connecting immutable rendered bytes to their exact approved version.</summary>
public sealed record VersionedRenderedDocument(
    RenderedDocument Rendered,
    long? DocumentTemplateVersionId);

/// <summary>
/// Produces branded documents while preserving the current native renderer options as default/fallback.
/// </summary>
public sealed class VersionedDocumentRenderer(
    IDocumentTemplateResolver templates,
    IDocumentRenderer renderer)
{
    private readonly IDocumentTemplateResolver templates = templates;
    private readonly IDocumentRenderer renderer = renderer;

    public async Task<VersionedRenderedDocument> RenderAsync(
        string reportCode,
        StructuredDocument document,
        DocumentRenderOptions fallback,
        IReadOnlyDictionary<string, string>? tokenValues,
        CancellationToken cancellationToken)
    {
        // Whitespace-only codes are also rejected, before the resolver is called.
        if (string.IsNullOrWhiteSpace(reportCode))
        {
            throw new ArgumentException("Report code is required.", nameof(reportCode));
        }

        var resolved = await templates.ResolveAsync(reportCode, cancellationToken).ConfigureAwait(false);
        return await RenderFrozenAsync(resolved, document, fallback, tokenValues, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Renders using an already frozen workflow decision, avoiding a second live-version race.</summary>
    public async Task<VersionedRenderedDocument> RenderFrozenAsync(
        ResolvedDocumentTemplate? resolved,
        StructuredDocument document,
        DocumentRenderOptions fallback,
        IReadOnlyDictionary<string, string>? tokenValues,
        CancellationToken cancellationToken)
    {
        // When no template resolves, the document is rendered unchanged with the fallback options,
        // and the result carries a null version id.
        if (resolved is null)
        {
            return new(await renderer.RenderAsync(document, fallback, cancellationToken).ConfigureAwait(false), null);
        }

        // The template definition and token values are applied to the document first; tokenValues
        // is passed on as given, even if null.
        var prepared = DocumentDesignerDefinitionCodec.Apply(resolved.Definition, document, tokenValues);
        // Layout comes from the definition, but RequireCompleteContent always comes from fallback.
        // When that flag is true, fallback.Format also replaces the definition's format; when it
        // is false, the definition's format is kept.
        var options = DocumentDesignerDefinitionCodec.Options(resolved.Definition) with
        {
            Format = fallback.RequireCompleteContent ? fallback.Format : resolved.Definition.Format,
            RequireCompleteContent = fallback.RequireCompleteContent
        };
        var rendered = await renderer.RenderAsync(prepared, options, cancellationToken).ConfigureAwait(false);
        // The result records the version id from the resolution passed in, not from a fresh
        // lookup.
        return new(rendered, resolved.DocumentTemplateVersionId);
    }
}
