/*
 * Cancels one outbound message and writes an operator audit row, both inside a transaction the
 * caller opened and will commit. Because commit stays with the caller, a failing audit insert
 * leaves the cancellation uncommitted too.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class OutboundCancellation
{
    /// <summary>
    /// Cancels a message that no worker or provider request holds yet, in the caller's transaction,
    /// and audits it. Returns false when the message is unknown or no longer cancellable.
    /// </summary>
    internal static async Task<bool> CancelAsync(DbConnection connection, DbTransaction transaction, ISqlCommandDialect dialect,
        long outboundMessageId, string operatorName, string reason, CancellationToken cancellationToken)
    {
        // The WHERE clause is the cancellability rule. PayloadKind 0 allows states 0, 2 and 5.
        // PayloadKind 1 allows states 0, 1, 5 and 10, and only while its template request has no
        // SubmitStartedUtc. A successful update also clears the lease columns.
        using var command = TemplateSql.Command(connection, transaction, dialect, """
UPDATE dbo.OutboundMessage
   SET State=8,CancelledUtc=SYSUTCDATETIME(),CancelledBy=@By,CancelReason=@Reason,
       StateChangedUtc=SYSUTCDATETIME(),
       LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL
 WHERE OutboundMessageId=@Id
   AND ((PayloadKind=0 AND State IN(0,2,5)) OR (PayloadKind=1 AND State IN(0,1,5,10)
     AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=dbo.OutboundMessage.OutboundMessageId AND t.SubmitStartedUtc IS NULL)));
SELECT @@ROWCOUNT;
""", ("By", DbType.String, operatorName.Trim()), ("Reason", DbType.String, reason.Trim()), ("Id", DbType.Int64, outboundMessageId));
        // SELECT @@ROWCOUNT returns the number of updated rows. Anything other than 1, such as an
        // unknown id or an excluded state, returns false and skips the audit.
        if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1) return false;
        // EntityId is text, formatted with the invariant culture, so id 12345 is written as
        // "12345" whatever the thread culture.
        using var audit = TemplateSql.Command(connection, transaction, dialect,
            "INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,Reason,SafeMetadata,CreatedUtc) VALUES(N'OutboundMessageCancelled',N'OutboundMessage',@Entity,@Operator,@Reason,NULL,SYSUTCDATETIME());",
            ("Entity", DbType.String, outboundMessageId.ToString(CultureInfo.InvariantCulture)),
            ("Operator", DbType.String, operatorName.Trim()), ("Reason", DbType.String, reason));
        await audit.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
