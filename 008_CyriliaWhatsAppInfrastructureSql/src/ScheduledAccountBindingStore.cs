/*
 * Stamps the account bindings that a claimed scheduled execution works on, inside the caller's
 * transaction. It first selects the enabled, undeleted accounts that the job's target covers. For
 * each account, it passes any earlier stamp for this execution to
 * AccountWorkGuard.RequireDraftAsync and records and returns the stamp that call gives back.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class ScheduledAccountBindingStore
{
    /// <summary>
    /// Records, under the claimed execution, the current binding of every live account its job
    /// targets. A retried execution keeps its first stamps, and an account whose binding moved since
    /// then fails the claim with ACCOUNT_BINDING_CHANGED.
    /// </summary>
    internal static async Task<IReadOnlyList<AccountWorkStamp>> CaptureAsync(DbConnection connection, DbTransaction transaction,
        ISqlCommandDialect dialect, ClaimedScheduledExecution execution, CancellationToken cancellationToken)
    {
        var accounts = new List<long>();
        // Target kind 1 takes every live account. Kind 2 matches the trimmed reference against
        // "notification-account:<id>", the bare id, the Exchange id or the account number, so
        // "notification-account:42" and "42" both select account 42. Kind 3 takes the members of
        // the collection whose id equals the reference. Any other kind matches nothing.
        using (var command = TemplateSql.Command(connection, transaction, dialect, """
SELECT a.NotificationAccountId FROM dbo.NotificationAccount a
WHERE a.IsEnabled = 1 AND a.DeletedUtc IS NULL AND (@Kind = 1
    OR (@Kind = 2 AND @Reference IN (N'notification-account:' + CONVERT(nvarchar(30), a.NotificationAccountId),
        CONVERT(nvarchar(30), a.NotificationAccountId), a.ExchangeAccountId, a.AccountNumber))
    OR (@Kind = 3 AND EXISTS (SELECT 1 FROM dbo.SchedulerAccountCollectionMember m
        WHERE m.NotificationAccountId = a.NotificationAccountId
            AND CONVERT(nvarchar(30), m.SchedulerAccountCollectionId) = @Reference)))
ORDER BY a.NotificationAccountId;
""", ("Kind", DbType.Byte, (byte)execution.Job.TargetKind), ("Reference", DbType.String, execution.Job.TargetReference?.Trim())))
        using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) accounts.Add(reader.GetInt64(0));
        // All ids are collected and the reader closed before the per-account commands run, since
        // the same connection cannot start new commands while a reader is still open unless MARS
        // is enabled.
        var stamps = new List<AccountWorkStamp>();
        foreach (var accountId in accounts)
        {
            var recorded = await AccountWorkGuard.ReadAsync(connection, transaction, dialect, AccountWorkKind.ScheduledJobExecution,
                execution.ScheduledJobExecutionId, accountId, cancellationToken).ConfigureAwait(false);
            var current = await AccountWorkGuard.RequireDraftAsync(connection, transaction, dialect, accountId, recorded,
                cancellationToken).ConfigureAwait(false);
            await AccountWorkGuard.RecordAsync(connection, transaction, dialect, AccountWorkKind.ScheduledJobExecution,
                execution.ScheduledJobExecutionId, current, cancellationToken).ConfigureAwait(false);
            stamps.Add(current);
        }
        return stamps;
    }
}
