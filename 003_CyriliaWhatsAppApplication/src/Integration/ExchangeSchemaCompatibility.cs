/*
 * Reports whether an exchange schema is compatible, listing missing objects and columns and notes,
 * and which optional features it supports.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record ExchangeSchemaCompatibility(
    bool IsCompatible,
    ExchangeSchemaFlavor? SchemaFlavor,
    IReadOnlyList<string> MissingObjects,
    IReadOnlyList<string> MissingColumns,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// These init-only flags default to false, so any feature left unset reads as unsupported.
    /// </summary>
    public bool SupportsDetailedAccounts { get; init; }
    public bool SupportsTransfersReceiving { get; init; }
    public bool SupportsTransfersDelivering { get; init; }
    public bool SupportsTransfersIncoming { get; init; }
    public bool SupportsAccountSettledTransfers { get; init; }
    public bool SupportsSyncTransferReference { get; init; }
}
