/*
 * Upserts provider account metadata, returning a long, and loads the active account as a nullable
 * result.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface IProviderAccountStore
{
    Task<long> UpsertAsync(ProviderAccountMetadata metadata, CancellationToken cancellationToken);
    Task<ActiveProviderAccount?> LoadActiveAsync(CancellationToken cancellationToken);
}
