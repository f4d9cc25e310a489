using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Stores template delivery bindings per producer and document type.
/// </summary>
public interface ITemplateDeliveryBindingStore
{
    /// <summary>
    /// When includeDefault is true, a default binding may be returned if the producer has none of
    /// its own.
    /// </summary>
    Task<StoredTemplateDeliveryBinding> ReadAsync(
        TemplateProducerKey key,
        ManualTemplateDocumentKind type,
        bool includeDefault,
        CancellationToken ct);

    /// <summary>
    /// expectedRowVersion must match the stored version; the saved binding is returned.
    /// </summary>
    Task<StoredTemplateDeliveryBinding> SaveAsync(
        TemplateProducerKey key,
        TemplateDeliveryBinding binding,
        string expectedRowVersion,
        CancellationToken ct);

    /// <summary>
    /// Removes the producer's own binding, so it inherits the type default again; expectedRowVersion
    /// must match the stored version.
    /// </summary>
    Task ResetAsync(
        TemplateProducerKey key,
        ManualTemplateDocumentKind type,
        string expectedRowVersion,
        CancellationToken ct);
}
