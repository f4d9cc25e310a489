/*
 * Immutable input for updating a notification account, carrying the caller's row version and
 * operator name.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;
public sealed record UpdateNotificationAccountCommand(
    long NotificationAccountId, string AccountNumber, string AccountName,
    bool IsEnabled, byte[] RowVersion, string OperatorName);
