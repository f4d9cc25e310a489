using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Reads the saved template delivery bindings of the given sources.
/// </summary>
public interface ITemplateBindingSummaryReader
{
    Task<IReadOnlyList<StoredTemplateDeliveryBinding>> ReadSavedBindingsAsync(IReadOnlyList<TemplateProducerOption> sources, CancellationToken cancellationToken);
}
