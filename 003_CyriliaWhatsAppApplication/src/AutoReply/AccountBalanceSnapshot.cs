/*
 * Immutable records holding one account's balance lines, one per currency, as of a single business
 * date.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AccountBalanceLine(long CurrencyId, string CurrencyName, decimal Amount);

public sealed record AccountBalanceSnapshot(
    long ExchangeAccountId,
    string AccountName,
    string? AccountNumber,
    BusinessDate AsOfBusinessDate,
    IReadOnlyList<AccountBalanceLine> Lines);
