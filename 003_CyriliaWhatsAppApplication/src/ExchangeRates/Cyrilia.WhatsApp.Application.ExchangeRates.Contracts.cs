namespace Cyrilia.WhatsApp.Application.ExchangeRates;

/// <summary>
/// This is a read-only DTO for exchange rates - not a database entity.
/// </summary>
public sealed record SourceExchangeRate(
    long Id,
    long SourceCurrencyId,
    string SourceCurrencyName,
    string SourceCurrencyCode,
    long TargetCurrencyId,
    string TargetCurrencyName,
    string TargetCurrencyCode,
    decimal? ExchangePrice,
    decimal? BuyPrice,
    decimal? SellPrice,
    long? BranchId,
    string BranchName);
