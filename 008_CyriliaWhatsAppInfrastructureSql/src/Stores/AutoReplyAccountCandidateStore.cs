/*
 * Loads the live accounts recorded as candidates for one auto-reply request. It joins the
 * candidate rows to their notification accounts and leaves out any account that has since been
 * deleted.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// The live candidate accounts recorded for an auto-reply request.
/// </summary>
public sealed class AutoReplyAccountCandidateStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IAutoReplyAccountCandidateStore
{
    /// <summary>
    /// Rows are ordered by account id, so callers always see the same order. A missing exchange id,
    /// number or name becomes an empty string. The account id is read as non-null because it is the
    /// join key.
    /// </summary>
    public async Task<IReadOnlyList<AutoReplyAccountCandidate>> LoadAsync(long autoReplyRequestId, CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT a.NotificationAccountId, a.ExchangeAccountId, a.AccountNumber, a.AccountName
FROM dbo.AutoReplyRequestAccountCandidate c JOIN dbo.NotificationAccount a ON a.NotificationAccountId = c.NotificationAccountId
WHERE c.AutoReplyRequestId = @Request AND a.DeletedUtc IS NULL
ORDER BY a.NotificationAccountId;
""", r => new AutoReplyAccountCandidate(r.Long("NotificationAccountId")!.Value, r.Str("ExchangeAccountId") ?? "", r.Str("AccountNumber") ?? "",
            r.Str("AccountName") ?? ""), cancellationToken, ("Request", DbType.Int64, autoReplyRequestId)).ConfigureAwait(false);
}
