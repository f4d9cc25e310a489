/*
 * One published exchange-rate row; the buy and sell prices may be absent.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record PublishedExchangeRateLine(long PublishedExchangeRateId, string CurrencyName, decimal? BuyPrice, decimal? SellPrice, int DisplayOrder);
