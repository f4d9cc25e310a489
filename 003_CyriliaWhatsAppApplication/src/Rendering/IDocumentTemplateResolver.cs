/*
 * Resolves a document template for a report code, asynchronously.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

public interface IDocumentTemplateResolver
{
    Task<ResolvedDocumentTemplate> ResolveAsync(string reportCode, CancellationToken cancellationToken);
}
