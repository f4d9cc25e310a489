/*
 * Asynchronously probes the exchange schema and reports its compatibility result.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IExchangeSchemaProbe
{
    Task<ExchangeSchemaCompatibility> ProbeAsync(CancellationToken cancellationToken);
}
