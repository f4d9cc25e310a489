/*
 * Gives DbConnection, DbTransaction and DbDataReader Task-returning transaction and dispose
 * methods that do their work synchronously and hand back completed tasks.
 */
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class DbCompat
    {
        public static Task<DbTransaction> BeginTransactionAsync(this DbConnection connection,IsolationLevel isolationLevel,CancellationToken cancellationToken)
        {
            Guard.NotNull(connection,"connection");
            // Cancellation is checked once, before the blocking call; because these methods are
            // not async, a cancellation or provider exception is thrown directly to the caller
            // instead of through the returned task.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(connection.BeginTransaction(isolationLevel));
        }
        public static Task CommitAsync(this DbTransaction transaction,CancellationToken cancellationToken)
        {
            Guard.NotNull(transaction,"transaction");cancellationToken.ThrowIfCancellationRequested();transaction.Commit();return Task.CompletedTask;
        }
        public static Task RollbackAsync(this DbTransaction transaction,CancellationToken cancellationToken)
        {
            Guard.NotNull(transaction,"transaction");cancellationToken.ThrowIfCancellationRequested();transaction.Rollback();return Task.CompletedTask;
        }
        public static Task DisposeAsync(this DbDataReader reader)
        {
            // Disposes at once, so the returned task is already complete.
            Guard.NotNull(reader,"reader");reader.Dispose();return Task.CompletedTask;
        }
    }
}
