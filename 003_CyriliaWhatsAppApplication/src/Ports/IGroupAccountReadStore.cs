using Cyrilia.WhatsApp.Application.Groups;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Reads the accounts linked to a group, with their template sources.
/// </summary>
public interface IGroupAccountReadStore
{
    Task<IReadOnlyList<GroupAccountLinkItem>> ReadPageAsync(GroupAccountPageRequest request, CancellationToken ct);
    Task<IReadOnlyList<TemplateProducerOption>> ReadTemplateSourcesAsync(long groupId, long linkId, CancellationToken ct);
    Task<IReadOnlyList<GroupAccountTemplateSummary>> ReadSourceSummariesAsync(long groupId, IReadOnlyList<long> linkIds, CancellationToken ct);
}
