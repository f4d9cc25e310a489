using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Persists and reads the Provider Management WhatsApp-device route catalog. SQL implementations must
/// serialize synchronization with an account transaction lock, persist the phone E.164 number plus internal route,
/// and must never surface or synthesize venue details.</summary>
public interface IWhatsAppDeviceCatalogStore
{
    /// <summary>
    /// Synchronizes the device catalog of one account from the provider sessions.
    /// </summary>
    Task SynchronizeAsync(
        long providerAccountId,
        IReadOnlyList<ProviderWhatsAppSession> sessions,
        CancellationToken cancellationToken);

    /// <summary>Reads only routes that have completed at least one successful metadata refresh.</summary>
    Task<IReadOnlyList<WhatsAppDeviceRouteRow>> ReadRoutesAsync(
        long providerAccountId,
        CancellationToken cancellationToken);

    /// <summary>Compare-and-sets the operational routing fields. Locally preserved Id/AccountId remain immutable.
    /// False when the route changed or went elsewhere, or another route of the account has the same key.</summary>
    Task<bool> SaveRouteAsync(
        SaveWhatsAppDeviceRouteCommand command,
        CancellationToken cancellationToken);

    /// <summary>False when the route changed or went elsewhere.</summary>
    Task<bool> DeleteRouteAsync(
        long providerAccountId,
        long deviceRouteId,
        byte[] rowVersion,
        CancellationToken cancellationToken);
}
