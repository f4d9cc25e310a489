/*
 * Account import port: a preview over a list of exchange account candidates, and a single import
 * by command returning a mutation result.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountImportStore
{
    Task<IReadOnlyList<AccountImportPreviewItem>> PreviewAsync(IReadOnlyList<ExchangeAccountCandidate> candidates, CancellationToken cancellationToken);
    Task<AccountMutationResult> ImportAsync(ImportNotificationAccountCommand command, CancellationToken cancellationToken);
}
