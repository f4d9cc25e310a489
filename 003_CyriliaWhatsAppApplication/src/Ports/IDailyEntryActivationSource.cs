/*
 * Reads the latest daily-entry detail id as a long.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntryActivationSource
{
    Task<long> ReadLatestDetailIdAsync(CancellationToken cancellationToken);
}
