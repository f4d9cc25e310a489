/*
 * Read-only account port: one page of list items, one account's details by notification account
 * id, and the WhatsApp group catalog.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountReadStore
{
    Task<IReadOnlyList<Accounts.AccountListItem>> ReadPageAsync(Accounts.AccountPageRequest request, CancellationToken cancellationToken);
    Task<Accounts.AccountDetails> ReadDetailsAsync(long notificationAccountId, CancellationToken cancellationToken);
    Task<IReadOnlyList<Accounts.WhatsAppGroupCatalogItem>> ReadGroupCatalogAsync(CancellationToken cancellationToken);
}
