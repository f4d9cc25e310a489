/*
 * Provider management port: reads one snapshot, applies an account update command that returns a
 * mutation result, and clears the session for a provider account id.
 */
using Cyrilia.WhatsApp.Application.Provider;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IProviderManagementStore
{
    Task<ProviderManagementSnapshot> ReadAsync(CancellationToken cancellationToken);

    Task<ProviderMutationResult> UpdateAccountAsync(
        UpdateProviderAccountCommand command,
        CancellationToken cancellationToken);

    Task ClearSessionAsync(
        long providerAccountId,
        CancellationToken cancellationToken);
}
