/*
 * Immutable records carrying settings to create an account's operation setting, or to update one
 * by its id and RowVersion.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record CreateAccountOperationCommand(
    long NotificationAccountId,
    string OperationCode,
    bool IsEnabled,
    bool ShowBalance,
    byte PhoneSelectionMode,
    byte DestinationPolicy,
    byte ContentMode,
    byte? RenderFormat);

public sealed record UpdateAccountOperationCommand(
    long AccountOperationSettingId,
    bool IsEnabled,
    bool ShowBalance,
    byte PhoneSelectionMode,
    byte DestinationPolicy,
    byte ContentMode,
    byte? RenderFormat,
    byte[] RowVersion);
