/*
 * Reads auto-reply command definitions from dbo.AutoReplyCommand in three ways: by an active
 * alias, by the fixed System.Menu action code, or as the full list of active commands. All three
 * queries share one column list and one row mapper, so a column the mapper reads must also appear
 * in Columns.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Active auto-reply commands, found by active alias; the system menu is the command "System.Menu".
/// </summary>
public sealed class AutoReplyCatalogStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IAutoReplyCatalogStore
{
    /// <summary>
    /// Ends in a space so that each query can append its JOIN or WHERE text directly.
    /// </summary>
    private const string Columns = "SELECT c.AutoReplyCommandId, c.ActionCode, c.LegacyNumber, c.ServiceName, c.HandlerKind, c.TextReply FROM dbo.AutoReplyCommand c ";

    /// <summary>
    /// If one alias maps to several active commands, ordering by command id and taking the first
    /// makes the lowest id win. Null is returned when no active alias with an active command
    /// matches.
    /// </summary>
    public async Task<AutoReplyCommandDefinition?> ResolveAsync(string normalizedAlias, CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, Columns + """
JOIN dbo.AutoReplyAlias a ON a.AutoReplyCommandId = c.AutoReplyCommandId
WHERE a.NormalizedAlias = @Alias AND a.IsActive = 1 AND c.IsActive = 1 ORDER BY c.AutoReplyCommandId;
""", Read, cancellationToken, ("Alias", DbType.String, normalizedAlias)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Returns null when no active command carries the System.Menu action code.
    /// </summary>
    public async Task<AutoReplyCommandDefinition?> GetSystemMenuAsync(CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, Columns + "WHERE c.ActionCode = N'System.Menu' AND c.IsActive = 1;", Read,
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Commands with a legacy number come first, in number order. A null number sorts as the
    /// largest int, so unnumbered commands follow, ordered by id. For example, numbers 2, null and
    /// 1 list as 1, 2, then the unnumbered one.
    /// </summary>
    public async Task<IReadOnlyList<AutoReplyCommandDefinition>> ListActiveServicesAsync(CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, Columns + "WHERE c.IsActive = 1 ORDER BY ISNULL(c.LegacyNumber, 2147483647), c.AutoReplyCommandId;",
            Read, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// ActionCode and HandlerKind are read as present. The HandlerKind byte is cast straight to the
    /// enum, so a byte with no named member produces an unnamed enum value rather than an error.
    /// </summary>
    private static AutoReplyCommandDefinition Read(System.Data.Common.DbDataReader r) =>
        new(r.Long("AutoReplyCommandId")!.Value, r.Str("ActionCode")!, r.Int("LegacyNumber"), r.Str("ServiceName") ?? "",
            (AutoReplyHandlerKind)r.Byte("HandlerKind")!.Value, r.Str("TextReply"));
}
