/*
 * Carries the inputs for one read: schema flavor, cursor transfer id, scan start date, enabled
 * account ids, batch size and several boolean switches.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record TransferReceivingReadRequest(
    ExchangeSchemaFlavor SchemaFlavor,
    long CursorTransferId,
    DateTime ScanFromBusinessDate,
    IReadOnlyList<long> EnabledAccountIds,
    int BatchSize,
    bool UseIncomingCurrencyInExchange,
    bool ReferenceExpressRequired,
    bool AllowMissingSyncReference,
    int SyncReferenceYear,
    string? DocumentReference = null,
    ManualTransferQuery? Manual = null)
{
    /// <summary>
    /// Init-only, settable just in an object initializer; null when left unset.
    /// </summary>
    public string? SourceIdentity { get; init; }
    public long? ReviewCeiling { get; init; }
}
