/*
 * Port for editing a notification account and its phones, operations and group links. Every method
 * takes one command object and returns an AccountMutationResult, so callers read the outcome of
 * each change in the same way.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IAccountManagementStore
{
    Task<AccountMutationResult> UpdateAccountAsync(UpdateNotificationAccountCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> CreatePhoneAsync(CreateAccountPhoneCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> UpdatePhoneAsync(UpdateAccountPhoneCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> DeletePhoneAsync(DeleteAccountPhoneCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> CreateOperationAsync(CreateAccountOperationCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> UpdateOperationAsync(UpdateAccountOperationCommand command, CancellationToken cancellationToken);
    /// <summary>
    /// Each group link is created, updated and deleted through a command of its own.
    /// </summary>
    Task<AccountMutationResult> LinkGroupAsync(LinkAccountGroupCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> UpdateGroupLinkAsync(UpdateAccountGroupLinkCommand command, CancellationToken cancellationToken);
    Task<AccountMutationResult> DeleteGroupLinkAsync(DeleteAccountGroupLinkCommand command, CancellationToken cancellationToken);
}
