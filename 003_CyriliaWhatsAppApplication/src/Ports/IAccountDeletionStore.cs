/*
 * Port that deletes a notification account by command and reports an AccountMutationResult.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountDeletionStore
{
    Task<AccountMutationResult> DeleteAccountAsync(DeleteNotificationAccountCommand command, CancellationToken cancellationToken);
}
