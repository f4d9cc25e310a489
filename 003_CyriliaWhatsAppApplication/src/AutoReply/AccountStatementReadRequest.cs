/*
 * Parameters for reading one account's statement: optional start, required end, opening-balance
 * flag and optional currency filter.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AccountStatementReadRequest(
    long ExchangeAccountId,
    BusinessDate? PeriodStart,
    BusinessDate PeriodEnd,
    bool IncludeOpeningBalance,
    long? CurrencyId = null);
