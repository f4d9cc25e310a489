/*
 * Pages template producer options of one kind, with optional search text and skip/take paging.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ITemplateProducerCatalog
{
    Task<IReadOnlyList<TemplateProducerOption>> SearchAsync(
        TemplateProducerKind kind,
        string? search,
        int skip,
        int take,
        CancellationToken ct);
}
