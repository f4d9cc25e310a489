/*
 * Immutable request to add a phone, with its flags, to one notification account.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record CreateAccountPhoneCommand(
    long NotificationAccountId,
    string OriginalPhone,
    bool IsPrimary,
    bool IsEnabled,
    bool IsSelected);
