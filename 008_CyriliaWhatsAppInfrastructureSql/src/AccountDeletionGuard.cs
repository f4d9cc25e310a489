/*
 * Checks, inside the caller's open transaction, that a notification account still exists and is
 * not deleted before outbound work uses it. Every query takes UPDLOCK,HOLDLOCK, so the rows or key
 * ranges it reads stay locked until that transaction ends. RequireAutoReplyAvailableAsync builds
 * on the other two methods: it resolves the request's account, verifies it, records work through
 * AccountWorkGuard and claims the account.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class AccountDeletionGuard
{
    /// <summary>
    /// Returns normally only when the account row exists with DeletedUtc null; the lock matters
    /// only while the caller keeps the transaction open.
    /// </summary>
    internal static async Task RequireAvailableAsync(DbConnection connection,DbTransaction transaction,
        ISqlCommandDialect dialect,long? accountId,CancellationToken cancellationToken)
    {
        // A null account means no account is involved, so nothing is checked.
        if(accountId is null) return;
        using var command=TemplateSql.Command(connection,transaction,dialect,
            "SELECT CASE WHEN DeletedUtc IS NULL THEN 0 ELSE 1 END\r\nFROM dbo.NotificationAccount WITH(UPDLOCK,HOLDLOCK) WHERE NotificationAccountId=@Account;",
            ("Account",DbType.Int64,accountId.Value));
        var value=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A missing row gives null here, while a deleted row gives 1, so the two cases raise
        // different errors.
        if(value is null or DBNull) throw new InvalidOperationException("ACCOUNT_NOT_FOUND");
        if(Convert.ToInt32(value)!=0) throw new AccountDeletedException();
    }
    internal static async Task<bool> MessageExistsAsync(DbConnection connection,DbTransaction transaction,
        ISqlCommandDialect dialect,byte[] key,CancellationToken cancellationToken)
    {
        using var command=TemplateSql.Command(connection,transaction,dialect,
            "SELECT TOP(1) 1 FROM dbo.OutboundMessage WITH(UPDLOCK,HOLDLOCK) WHERE OutgoingIdempotencyKey=@Key;",
            ("Key",DbType.Binary,key));
        // Any non-null result means a message with this idempotency key exists; HOLDLOCK also
        // keeps the key range locked when it is absent.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)!=null;
    }
    internal static async Task RequireAutoReplyAvailableAsync(DbConnection connection,DbTransaction transaction,
        ISqlCommandDialect dialect,long requestId,long? selectedAccountId,byte[] key,
        CancellationToken cancellationToken)
    {
        // An existing message for this key means the request was already handled, so it is
        // accepted without checking the account again.
        if(await MessageExistsAsync(connection,transaction,dialect,key,cancellationToken).ConfigureAwait(false)) return;
        using var command=TemplateSql.Command(connection,transaction,dialect,
            "SELECT NotificationAccountId FROM dbo.AutoReplyRequest WITH(UPDLOCK,HOLDLOCK) WHERE AutoReplyRequestId=@Request;",
            ("Request",DbType.Int64,requestId));
        var value=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Both a missing request row and an unclaimed request give null.
        var storedAccountId=value is null or DBNull?null:(long?)Convert.ToInt64(value);
        // A selection equal to the stored account needs no further check. Selected 7 with stored 5
        // fails, while selected 7 with stored null must match a candidate row.
        if(selectedAccountId is not null&&selectedAccountId!=storedAccountId)
        {
            if(storedAccountId is not null) throw new InvalidOperationException("ACCOUNT_SELECTION_INVALID");
            using var candidate=TemplateSql.Command(connection,transaction,dialect,
                "SELECT TOP(1) 1 FROM dbo.AutoReplyRequestAccountCandidate\r\nWHERE AutoReplyRequestId=@Request AND NotificationAccountId=@Account;",
                ("Request",DbType.Int64,requestId),("Account",DbType.Int64,selectedAccountId.Value));
            if(await candidate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
                throw new InvalidOperationException("ACCOUNT_SELECTION_INVALID");
        }
        // With both values null, every remaining step is skipped.
        var accountId=selectedAccountId??storedAccountId;
        await RequireAvailableAsync(connection,transaction,dialect,accountId,cancellationToken).ConfigureAwait(false);
        if(accountId is not null)
        {
            var actualAccountId=accountId.Value;
            var stamp=await AccountWorkGuard.ReadAsync(connection,transaction,dialect,AccountWorkKind.AutoReplyRequest,
                requestId,actualAccountId,cancellationToken).ConfigureAwait(false);
            // An unclaimed request without its own stamp takes the stamp recorded under the
            // OutboundMessage kind for the matching candidate row's id.
            if(stamp is null && storedAccountId is null)
            {
                using var candidate=TemplateSql.Command(connection,transaction,dialect,
                    "SELECT AutoReplyRequestAccountCandidateId FROM dbo.AutoReplyRequestAccountCandidate\r\nWHERE AutoReplyRequestId = @Request AND NotificationAccountId = @Account;",
                    ("Request",DbType.Int64,requestId),("Account",DbType.Int64,actualAccountId));
                if(await candidate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is {} v and not DBNull)
                    stamp=await AccountWorkGuard.ReadAsync(connection,transaction,dialect,AccountWorkKind.OutboundMessage,
                        Convert.ToInt64(v),actualAccountId,cancellationToken).ConfigureAwait(false);
            }
            stamp=await AccountWorkGuard.RequireDraftAsync(connection,transaction,dialect,actualAccountId,stamp,
                cancellationToken).ConfigureAwait(false);
            await AccountWorkGuard.RecordAsync(connection,transaction,dialect,AccountWorkKind.AutoReplyRequest,requestId,
                stamp,cancellationToken).ConfigureAwait(false);
        }
        // The IS NULL condition leaves an already claimed request unchanged, and the affected row
        // count is not checked.
        if(accountId is not null&&storedAccountId is null)
        {
            using var claim=TemplateSql.Command(connection,transaction,dialect,
                "UPDATE dbo.AutoReplyRequest SET NotificationAccountId=@Account WHERE AutoReplyRequestId=@Request AND NotificationAccountId IS NULL;",
                ("Account",DbType.Int64,accountId.Value),("Request",DbType.Int64,requestId));
            await claim.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
