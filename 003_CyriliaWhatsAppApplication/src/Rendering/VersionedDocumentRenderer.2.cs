/*
 * Renders a structured document either through a resolved, versioned template definition or with
 * fallback options alone. The result records which template version was used. RenderAsync looks up
 * the template by report code and hands off to RenderFrozenAsync, which can also be called
 * directly with a template resolved earlier.
 */
using Cyrilia.WhatsApp.Application.Ports;
using System.Collections.Generic;
using System.Threading; using System.Threading.Tasks;
namespace Cyrilia.WhatsApp.Application.Rendering {
public sealed class VersionedDocumentRenderer { private IDocumentTemplateResolver _templates; private IDocumentRenderer _renderer;
public VersionedDocumentRenderer(IDocumentTemplateResolver templates,IDocumentRenderer renderer){_templates=templates;_renderer=renderer;}
public async Task<VersionedRenderedDocument> RenderAsync(string reportCode,StructuredDocument document,DocumentRenderOptions fallback,IReadOnlyDictionary<string,string> tokenValues,CancellationToken cancellationToken){
if(string.IsNullOrWhiteSpace(reportCode))throw new System.ArgumentException("Report code is required.",nameof(reportCode));
var resolved=await _templates.ResolveAsync(reportCode,cancellationToken).ConfigureAwait(false);return await RenderFrozenAsync(resolved,document,fallback,tokenValues,cancellationToken).ConfigureAwait(false);}
public async Task<VersionedRenderedDocument> RenderFrozenAsync(ResolvedDocumentTemplate resolved,StructuredDocument document,DocumentRenderOptions fallback,IReadOnlyDictionary<string,string> tokenValues,CancellationToken cancellationToken){
// When no template was resolved, the document is rendered with the fallback options and the
// version id is null.
if(resolved is null)return new VersionedRenderedDocument(await _renderer.RenderAsync(document,fallback,cancellationToken).ConfigureAwait(false),null);
// The template definition and the token values are applied to the document before rendering.
var composed=DocumentDesignerDefinitionCodec.Apply(resolved.Definition,document,tokenValues);
// When the fallback requires complete content, its format overrides the template's format.
// Otherwise the template's own format is kept.
var options=DocumentDesignerDefinitionCodec.Options(resolved.Definition) with {Format=fallback.RequireCompleteContent?fallback.Format:resolved.Definition.Format,RequireCompleteContent=fallback.RequireCompleteContent};
return new VersionedRenderedDocument(await _renderer.RenderAsync(composed,options,cancellationToken).ConfigureAwait(false),resolved.DocumentTemplateVersionId);
} }
}
