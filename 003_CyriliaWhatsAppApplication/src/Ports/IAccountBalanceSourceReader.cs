/*
 * Port that reads one exchange account's balance snapshot as of a business date, under a schema
 * compatibility, with a flag to include zero balances.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountBalanceSourceReader
{
    Task<AccountBalanceSnapshot> ReadAsync(
        ExchangeSchemaCompatibility compatibility,
        long exchangeAccountId,
        BusinessDate asOfBusinessDate,
        bool includeZeroBalances,
        CancellationToken cancellationToken);
}
