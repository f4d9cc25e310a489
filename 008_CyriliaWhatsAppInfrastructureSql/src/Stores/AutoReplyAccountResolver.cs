using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Nothing is answered while AutoReply.Enabled is off. A private sender acts on the accounts whose
/// enabled phone is theirs (an unknown number only with AutoReply.AllowUnknownNumbers); an enabled
/// group whose policy admits the member (1 all, 2 listed members) acts on its linked accounts. Only
/// accounts with auto-reply on count.
/// </summary>
public sealed class AutoReplyAccountResolver(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IAutoReplyAccountResolver
{
    private const string PrivateSql = """
SELECT DISTINCT a.NotificationAccountId FROM dbo.AccountPhone p
JOIN dbo.NotificationAccount a ON a.NotificationAccountId = p.NotificationAccountId
WHERE p.NormalizedPhone = @Phone AND p.IsEnabled = 1 AND a.AutoReplyEnabled = 1 AND a.DeletedUtc IS NULL;
""";

    // One row per linked account, a NULL id when it has none; no row when the group is not allowed.
    private const string GroupSql = """
SELECT a.NotificationAccountId FROM dbo.WhatsAppGroup g
LEFT JOIN dbo.AccountGroupLink l ON l.WhatsAppGroupId = g.WhatsAppGroupId AND l.IsEnabled = 1
LEFT JOIN dbo.NotificationAccount a ON a.NotificationAccountId = l.NotificationAccountId AND a.AutoReplyEnabled = 1 AND a.DeletedUtc IS NULL
WHERE g.ProviderGroupId = @Conversation AND g.IsEnabled = 1 AND (g.AutoReplyPolicy = 1 OR g.AutoReplyPolicy = 2 AND EXISTS (
    SELECT 1 FROM dbo.GroupAutoReplyMember m WHERE m.WhatsAppGroupId = g.WhatsAppGroupId AND m.IsEnabled = 1 AND m.NormalizedPhone = @Phone));
""";

    public async Task<AutoReplyAccountResolution> ResolveAsync(ClaimedIncomingMessage incoming, CancellationToken cancellationToken)
    {
        var settings = await new AutoReplyManagementStore(connectionFactory, dialect).ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.Enabled) return new(false, "Auto Reply is disabled.", []);
        var group = incoming.ConversationType == IncomingConversationType.Group;
        var rows = await StoreSql.ListAsync(connectionFactory, dialect, group ? GroupSql : PrivateSql, r => r.Long("NotificationAccountId"), cancellationToken,
            ("Conversation", DbType.String, incoming.ProviderConversationId),
            ("Phone", DbType.String, group ? incoming.GroupMemberNormalizedPhone : incoming.SenderNormalizedPhone)).ConfigureAwait(false);
        return Choose(group, settings.AllowUnknownNumbers, rows);
    }

    internal static AutoReplyAccountResolution Choose(bool group, bool allowUnknownNumbers, IReadOnlyList<long?> rows)
    {
        long[] accounts = rows.OfType<long>().Distinct().ToArray();
        return group && rows.Count == 0 ? new(false, "Auto Reply is not allowed for this group or member.", [])
            : !group && accounts.Length == 0 && !allowUnknownNumbers ? new(false, "Sender is not linked to an auto-reply account.", [])
            : new(true, null, accounts);
    }
}
