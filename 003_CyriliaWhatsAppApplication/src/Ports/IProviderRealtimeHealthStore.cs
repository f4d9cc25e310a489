/*
 * Workers publish realtime health updates tagged with their heartbeat identity. Readers query by
 * provider code, either for the latest snapshot or for recent errors limited by a maximum item
 * count and a since time.
 */
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Durable producer/reader port for latest Baileys socket health and bounded dashboard errors.</summary>
public interface IProviderRealtimeHealthStore
{
    Task PublishAsync(
        WorkerHeartbeatIdentity worker,
        ProviderRealtimeHealthUpdate update,
        CancellationToken cancellationToken);

    Task<ProviderRealtimeHealthSnapshot>
        ReadLatestAsync(string providerCode, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProviderRealtimeErrorItem>> ReadRecentErrorsAsync(
        string providerCode,
        int maximumItems,
        DateTime sinceUtc,
        CancellationToken cancellationToken);
}
