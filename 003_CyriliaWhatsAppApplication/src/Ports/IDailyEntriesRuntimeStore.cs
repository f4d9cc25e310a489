/*
 * Loads daily-entry source state for one schema flavor and source variant pair.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntriesRuntimeStore
{
    Task<DailyEntriesSourceState> LoadSourceStateAsync(
        ExchangeSchemaFlavor schemaFlavor,
        DailyEntrySourceVariant sourceVariant,
        CancellationToken cancellationToken);
}
