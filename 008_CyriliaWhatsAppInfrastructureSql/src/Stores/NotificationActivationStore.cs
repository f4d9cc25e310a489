/*
 * Turns on one service's operation setting for the account that owns a phone number, inside a
 * serializable transaction. ActivateAsync enters the account work guard exclusively and then runs
 * one batch. The batch takes an application lock per service code, picks the owner account,
 * upserts the setting and enables the owner's matching phone rows. It returns 1, or 0 when it did
 * nothing.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Enables the service's operation setting on the lowest-id live account that owns the phone (the
/// given account when one is named). Returns false when it was already enabled or no account owns
/// the phone; no account is ever created.
/// </summary>
public sealed class NotificationActivationStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : INotificationActivationStore
{
    public async Task<bool> ActivateAsync(long? notificationAccountId, string normalizedPhone, string? serviceCode, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        await AccountWorkGuard.EnterAsync(connection, transaction, dialect, cancellationToken, exclusive: true).ConfigureAwait(false);
        // The lock name contains the service code, so activations of the same service run one at a
        // time. The lock is owned by the transaction and ends with it. A null serviceCode means
        // "WhatsappMessages". The UPDATE revives a soft-deleted setting and raises its revision by
        // one; only when no row exists is one inserted, at revision 1.
        var activated = Convert.ToInt32(await StoreSql.ScalarAsync(connection, transaction, dialect, """
DECLARE @Resource nvarchar(200) = N'Cyrilia.NotificationActivation.' + @Service;
EXEC sys.sp_getapplock @Resource = @Resource, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 10000;
DECLARE @Owner bigint = (
    SELECT TOP (1) a.NotificationAccountId FROM dbo.AccountPhone p
    JOIN dbo.NotificationAccount a ON a.NotificationAccountId = p.NotificationAccountId AND a.DeletedUtc IS NULL
    WHERE p.NormalizedPhone = @Phone AND (@Account IS NULL OR a.NotificationAccountId = @Account)
    ORDER BY a.NotificationAccountId, p.AccountPhoneId);
IF @Owner IS NULL OR EXISTS (SELECT 1 FROM dbo.AccountOperationSetting WHERE NotificationAccountId = @Owner
    AND OperationCode = @Service AND IsEnabled = 1 AND DeletedUtc IS NULL)
BEGIN SELECT 0; RETURN; END;
UPDATE dbo.AccountOperationSetting SET IsEnabled = 1, DeletedUtc = NULL, DeletedBy = NULL, OperationRevision = OperationRevision + 1,
    UpdatedUtc = SYSUTCDATETIME()
WHERE NotificationAccountId = @Owner AND OperationCode = @Service;
IF @@ROWCOUNT = 0
    INSERT dbo.AccountOperationSetting(NotificationAccountId, OperationCode, IsEnabled, OperationRevision, UpdatedUtc)
    VALUES(@Owner, @Service, 1, 1, SYSUTCDATETIME());
UPDATE dbo.AccountPhone SET IsEnabled = 1 WHERE NotificationAccountId = @Owner AND NormalizedPhone = @Phone;
SELECT 1;
""", cancellationToken, ("Service", DbType.String, serviceCode ?? "WhatsappMessages"), ("Phone", DbType.String, normalizedPhone),
            ("Account", DbType.Int64, notificationAccountId)).ConfigureAwait(false));
        // Commits even when the batch selected 0, which ends the transaction and releases its
        // locks.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return activated == 1;
    }
}
