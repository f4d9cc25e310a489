
/*
 * Three byte enums for the daily-entry source variant, exchange schema flavor and transfer
 * operation; each starts at 1, so 0 names no member.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public enum DailyEntrySourceVariant : byte
{
    StandardAccount = 1,
    DetailedAccount = 2
}

public enum ExchangeSchemaFlavor : byte
{
    Companies = 1,
    Exchange = 2
}

public enum TransferSourceOperation : byte
{
    TransfersDelivering = 1,
    TransfersIncoming = 2,
    TransfersExchangers = 3
}
