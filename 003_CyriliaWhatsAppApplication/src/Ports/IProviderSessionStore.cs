/*
 * Saves a stored provider session, loads the active one as a nullable result, and clears sessions
 * by provider account id.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface IProviderSessionStore
{
    Task SaveAsync(StoredProviderSession session, CancellationToken cancellationToken);
    Task<StoredProviderSession?> LoadActiveAsync(CancellationToken cancellationToken);
    Task ClearAsync(long providerAccountId, CancellationToken cancellationToken);
}
