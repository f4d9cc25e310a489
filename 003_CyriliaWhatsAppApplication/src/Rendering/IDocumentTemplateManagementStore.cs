/*
 * Reads the document template catalog and saves a new template version from a command, returning a
 * mutation result.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

public interface IDocumentTemplateManagementStore
{
    Task<IReadOnlyList<DocumentTemplateCatalogItem>> ReadAsync(CancellationToken cancellationToken);
    Task<DocumentTemplateMutationResult> SaveNewVersionAsync(SaveDocumentTemplateVersionCommand command, CancellationToken cancellationToken);
}
