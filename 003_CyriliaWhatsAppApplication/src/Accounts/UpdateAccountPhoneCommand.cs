/*
 * Immutable request setting one account phone's primary, enabled and selected flags, with optional
 * row version.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record UpdateAccountPhoneCommand(
    long AccountPhoneId,
    bool IsPrimary,
    bool IsEnabled,
    bool IsSelected,
    byte[]? RowVersion);
