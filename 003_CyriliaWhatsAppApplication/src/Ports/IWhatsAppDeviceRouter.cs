/*
 * Resolves a WhatsApp device route request into a route resolution asynchronously.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface IWhatsAppDeviceRouter
{
    Task<WhatsAppDeviceRouteResolution> ResolveAsync(
        WhatsAppDeviceRouteRequest request,
        CancellationToken cancellationToken);
}
