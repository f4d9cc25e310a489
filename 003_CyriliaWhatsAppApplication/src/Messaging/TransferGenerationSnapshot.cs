/*
 * Holds one transfer event's account, amount, party, commission and timing details as an immutable
 * value.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// The last four parameters default to null and may be omitted.
/// </summary>
public sealed record TransferGenerationSnapshot(
    string EventType,
    long TransferId,
    long AccountId,
    decimal Amount,
    decimal? Balance,
    long CurrencyId,
    string? CurrencyName,
    DateTime BusinessDate,
    string? AccountName,
    string? AccountNumber,
    string? PublicNumber,
    long? DisplayNumber,
    string? SenderName,
    string? ReceiverName,
    string? SourceName,
    string? TargetName,
    string? Notes,
    decimal Commission,
    string? CommissionCurrencyName,
    DateTime? EnterTime,
    long? CommissionCurrencyId = null,
    string? SenderPhone = null,
    string? ReceiverPhone = null,
    string? BranchName = null)
{
    /// <summary>
    /// Set only through an object initializer or with expression; left unset, it stays null.
    /// </summary>
    public string? SourceIdentity { get; init; }
    public string? SourceVariant { get; init; }
}
