/*
 * Guards outbound writes against deleted or mismatched notification accounts, using a
 * caller-supplied connection and transaction. Each query reads with UPDLOCK and HOLDLOCK, so the
 * rows or key ranges it touches stay locked until the transaction ends, and concurrent deletions
 * or inserts must wait. RequireAutoReplyAvailableAsync combines the other two checks: it skips
 * validation when a message with the idempotency key already exists. Otherwise it validates the
 * chosen account against the request, runs the deletion check, and binds the account to the
 * request if none was stored.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb {
  internal static class AccountDeletionGuard {
    internal static async Task RequireAvailableAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        ISqlCommandDialect dialect,
        long? accountId,
        CancellationToken ct) {
      // A null account means there is nothing to check, so the call succeeds without querying.
      if (accountId == null) {
        return ;
      }
      const string sql = "SELECT CASE WHEN DeletedUtc IS NULL THEN 0 ELSE 1 END\r\n" +
          "FROM dbo.NotificationAccount WITH(UPDLOCK,HOLDLOCK) WHERE NotificationAccountId=@Account;";
      using System.Data.Common.DbCommand command = TemplateSql.Command(
          connection,
          transaction,
          dialect,
          sql,
          ("Account", DbType.Int64, accountId.Value));
      object? result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
      // ExecuteScalar yields null when no row matches the id, which is reported apart from a
      // deleted account.
      if (result == null || result is DBNull) {
        throw new InvalidOperationException("ACCOUNT_NOT_FOUND");
      }
      // The CASE returns 1 whenever DeletedUtc is set, so any non-zero value means deleted.
      if (Convert.ToInt32(result) != 0) {
        throw new AccountDeletedException();
      }
    }

    internal static async Task<bool> MessageExistsAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        ISqlCommandDialect dialect,
        byte[] key,
        CancellationToken ct) {
      const string sql = "SELECT TOP(1) 1 FROM dbo.OutboundMessage WITH(UPDLOCK,HOLDLOCK) WHERE OutgoingIdempotencyKey=@Key;";
      using System.Data.Common.DbCommand command = TemplateSql.Command(
          connection,
          transaction,
          dialect,
          sql,
          ("Key", DbType.Binary, key));
      // True means a message with this idempotency key is already stored.
      return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) != null;
    }

    internal static async Task RequireAutoReplyAvailableAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        ISqlCommandDialect dialect,
        long requestId,
        long? selectedAccountId,
        byte[] key,
        CancellationToken ct) {
      // An existing message for this key marks a repeated request, which returns without checking
      // accounts again.
      if (await MessageExistsAsync(connection, transaction, dialect, key, ct)
          .ConfigureAwait(false)) {
        return ;
      }
      const string sql = "SELECT NotificationAccountId FROM dbo.AutoReplyRequest WITH(UPDLOCK,HOLDLOCK) WHERE AutoReplyRequestId=@Request;";
      using System.Data.Common.DbCommand command = TemplateSql.Command(
          connection,
          transaction,
          dialect,
          sql,
          ("Request", DbType.Int64, requestId));
      object? result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
      // Null covers both a missing request row and a request with no account yet.
      long? storedAccountId = result is null or DBNull
          ? null
          : Convert.ToInt64(result);
      // Example: selected 7 with stored 5 fails at once; selected 7 with stored null passes only
      // if 7 is a listed candidate; selected null falls back to the stored account.
      if (selectedAccountId != null && selectedAccountId != storedAccountId) {
        if (storedAccountId != null) {
          throw new InvalidOperationException("ACCOUNT_SELECTION_INVALID");
        }
        using System.Data.Common.DbCommand candidate = TemplateSql.Command(
            connection,
            transaction,
            dialect,
            "SELECT TOP(1) 1 FROM dbo.AutoReplyRequestAccountCandidate\r\n" +
                "WHERE AutoReplyRequestId=@Request AND NotificationAccountId=@Account;",
            ("Request", DbType.Int64, requestId),
            ("Account", DbType.Int64, selectedAccountId.Value));
        if (await candidate.ExecuteScalarAsync(ct).ConfigureAwait(false) == null) {
          throw new InvalidOperationException("ACCOUNT_SELECTION_INVALID");
        }
      }
      long? accountId = selectedAccountId ?? storedAccountId;
      await RequireAvailableAsync(connection, transaction, dialect, accountId, ct)
          .ConfigureAwait(false);
      // The IS NULL condition keeps an account stored in the meantime from being overwritten.
      if (accountId != null && storedAccountId == null) {
        using System.Data.Common.DbCommand candidate = TemplateSql.Command(
            connection,
            transaction,
            dialect,
            "UPDATE dbo.AutoReplyRequest SET NotificationAccountId=@Account " +
                "WHERE AutoReplyRequestId=@Request " +
                "AND NotificationAccountId IS NULL;",
            ("Account", DbType.Int64, accountId.Value),
            ("Request", DbType.Int64, requestId));
        await candidate.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
      }
    }
  }
}
