/*
 * Reads the whole list of source exchange rates; it takes no filter parameters.
 */
using Cyrilia.WhatsApp.Application.ExchangeRates;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ISourceExchangeRateReader
{
    Task<IReadOnlyList<SourceExchangeRate>>
        ReadAsync(CancellationToken cancellationToken);
}
