/*
 * Signals that an account was deleted, using the fixed message ACCOUNT_DELETED.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed class AccountDeletedException : InvalidOperationException
{
    public AccountDeletedException()
        : base("ACCOUNT_DELETED")
    {
    }
}
