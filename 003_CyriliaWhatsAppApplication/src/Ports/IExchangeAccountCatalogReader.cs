/*
 * Reads exchange account candidates in three ways: one by current account id, a list from a search
 * request, or one by the source identity, schema and account key triple.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IExchangeAccountCatalogReader
{
    Task<ExchangeAccountCandidate> ReadCurrentByIdAsync(long exchangeAccountId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ExchangeAccountCandidate>> SearchAsync(ExchangeAccountSearchRequest request, CancellationToken cancellationToken);
    Task<ExchangeAccountCandidate> ReadByKeyAsync(string sourceIdentity, string sourceSchema, string sourceAccountKey, CancellationToken cancellationToken);
}
