/*
 * Reads account statements under a schema compatibility: a detailed snapshot from a request
 * object, or a legacy summary balance for one account, action code and business date.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountStatementSourceReader
{
    Task<AccountStatementSnapshot> ReadDetailedAsync(
        ExchangeSchemaCompatibility compatibility,
        AccountStatementReadRequest request,
        CancellationToken cancellationToken);

    Task<AccountSummaryBalanceSnapshot> ReadLegacySummaryAsync(
        ExchangeSchemaCompatibility compatibility,
        long exchangeAccountId,
        string actionCode,
        Cyrilia.WhatsApp.Compatibility.BusinessDate businessDate,
        CancellationToken cancellationToken);
}
