using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Isolated structured-document renderer. Implementations are responsible for resource
/// lifetime, timeouts and process isolation; callers retain ownership of persistence/queueing.</summary>
public interface IDocumentRenderer
{
    /// <summary>
    /// Renders one structured document; the caller still stores or queues the result itself.
    /// </summary>
    Task<RenderedDocument> RenderAsync(StructuredDocument document, DocumentRenderOptions options, CancellationToken cancellationToken);
}
