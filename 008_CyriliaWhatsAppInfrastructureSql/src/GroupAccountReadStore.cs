/*
 * Reads one WhatsApp group's account links, and the group-rule template sources under those links,
 * from SQL Server through an injected connection factory and a dialect that renders parameter
 * markers and binds values. Each method checks its arguments, opens its own connection, builds SQL
 * whose markers and parameters are added in matching ordinal order, and maps the rows into
 * application records. Account paging walks link ids downward with a cursor. Both template queries
 * append one shared predicate that removes producers whose owning operation setting or account has
 * been deleted.
 */
using System.Data;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class GroupAccountReadStore : IGroupAccountReadStore
{
    /// <summary>
    /// Refers to the alias p, so any query that embeds it must alias its producer table as p. For
    /// kind 1, the producer id is an operation setting id, and the row is dropped if that setting
    /// or its account has a DeletedUtc. For kind 5, the producer id is a daily-entry rule whose
    /// OwnerId means an account when ScopeKind is 1 or a link when it is 2. The row is dropped if
    /// that account's DailyEntry operation is deleted.
    /// </summary>
    private const string ActiveDailyEntryParentPredicate = @"NOT EXISTS (
    SELECT 1 FROM dbo.AccountOperationSetting operation
    JOIN dbo.NotificationAccount account ON account.NotificationAccountId = operation.NotificationAccountId
    WHERE p.ProducerKind = 1 AND operation.AccountOperationSettingId = p.ProducerId
        AND (operation.DeletedUtc IS NOT NULL OR account.DeletedUtc IS NOT NULL))
AND NOT EXISTS (
    SELECT 1 FROM dbo.DailyEntryDocumentRule documentRule
    LEFT JOIN dbo.AccountGroupLink link ON documentRule.ScopeKind = 2 AND link.AccountGroupLinkId = documentRule.OwnerId
    JOIN dbo.AccountOperationSetting operation ON operation.OperationCode = N'DailyEntry'
        AND operation.NotificationAccountId = CASE WHEN documentRule.ScopeKind = 1 THEN documentRule.OwnerId
            ELSE link.NotificationAccountId END
    WHERE p.ProducerKind = 5 AND documentRule.DailyEntryRuleId = p.ProducerId AND operation.DeletedUtc IS NOT NULL)";

    /// <summary>
    /// Set once in the constructor; each query opens and disposes its own connection from it.
    /// </summary>
    private ISqlConnectionFactory connectionFactory;

    /// <summary>
    /// Turns a name and ordinal into the SQL marker text and binds the value, so the marker and its
    /// parameter must use the same name and ordinal.
    /// </summary>
    private ISqlCommandDialect dialect;

    public GroupAccountReadStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect)

    {
        connectionFactory = factory;
        this.dialect = dialect;
    }

    public async Task<IReadOnlyList<GroupAccountLinkItem>> ReadPageAsync(
        GroupAccountPageRequest request, CancellationToken ct)
    {
        // Null optional fields pass these checks because a null compared with 0 is false; only
        // supplied values must be positive. Page size must be 1 to 100 and search text at most 200
        // characters.
        if (request.WhatsAppGroupId <= 0 || request.PageSize is < 1 or > 100 ||
            request.BeforeAccountGroupLinkId <= 0 ||
            request.NotificationAccountId <= 0 ||
            request.Search?.Length > 200)
        {
            throw new ArgumentException("Invalid group account page.");
        }
        using var connection = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        // Take and Group always take ordinals 0 and 1, so later optional parameters start at 2.
        var takeMarker = dialect.Marker("Take", 0);
        var groupMarker = dialect.Marker("Group", 1);
        dialect.AddParameter(command, "Take", 0, DbType.Int32, request.PageSize);
        dialect.AddParameter(command, "Group", 1, DbType.Int64, request.WhatsAppGroupId);
        var clauses = new List<string>
        {
            $"l.WhatsAppGroupId = {groupMarker}",
            "a.DeletedUtc IS NULL"
        };
        if (request.NotificationAccountId is { } accountId)
        {
            // Reading the current parameter count as the ordinal keeps ordinals gapless whichever
            // optional filters are present. With an account and a search, the ordinals are Take 0,
            // Group 1, Account 2, Name 3 and Number 4.
            var ordinal = command.Parameters.Count;
            var marker = dialect.Marker("Account", ordinal);
            clauses.Add($"l.NotificationAccountId = {marker}");
            dialect.AddParameter(command, "Account", ordinal, DbType.Int64, accountId);
        }
        // Keyset paging: rows are ordered by link id descending, so the next page passes the
        // smallest id seen on this page. For example, a last row id of 57 returns ids below 57.
        if (request.BeforeAccountGroupLinkId is { } cursor)
        {
            var ordinal = command.Parameters.Count;
            var marker = dialect.Marker("Before", ordinal);
            clauses.Add($"l.AccountGroupLinkId < {marker}");
            dialect.AddParameter(command, "Before", ordinal, DbType.Int64, cursor);
        }
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var ordinal = command.Parameters.Count;
            var name = dialect.Marker("Name", ordinal);
            // One search fills two markers at consecutive ordinals, one for each LIKE.
            var number = dialect.Marker("Number", ordinal + 1);
            clauses.Add($"(a.AccountName LIKE {name} OR a.AccountNumber LIKE {number})");
            // The trimmed text is wrapped for a contains match, so "  ab " becomes "%ab%". The
            // same value is bound to both name and number.
            var value = "%" + request.Search.Trim() + "%";
            dialect.AddParameter(command, "Name", ordinal, DbType.String, value);
            dialect.AddParameter(command, "Number", ordinal + 1, DbType.String, value);
        }
        // Yields 1 only when the account has a binding revision above zero and no history row for
        // that exact revision is marked source-verified. Revision 0 always yields 0.
        const string sourceReviewRequired = @"CASE WHEN a.BindingRevision > 0 AND NOT EXISTS (
    SELECT 1 FROM dbo.AccountBindingHistory h
    WHERE h.AccountId = a.NotificationAccountId AND h.BindingRevision = a.BindingRevision
        AND h.IsSourceVerified = 1)
THEN 1 ELSE 0 END";
        command.CommandText = $@"SELECT TOP ({takeMarker})
    l.AccountGroupLinkId, l.NotificationAccountId, l.IsEnabled AS LinkEnabled, l.RowVer,
    g.WhatsAppGroupId, g.ProviderGroupId, g.GroupName, g.IsEnabled AS GroupEnabled,
    a.AccountNumber, a.AccountName, a.IsEnabled AS AccountEnabled,
    {sourceReviewRequired} AS SourceReviewRequired
FROM dbo.AccountGroupLink l
INNER JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId = l.WhatsAppGroupId
INNER JOIN dbo.NotificationAccount a ON a.NotificationAccountId = l.NotificationAccountId
WHERE {string.Join(" AND ", clauses)}
ORDER BY l.AccountGroupLinkId DESC;";
        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var result = new List<GroupAccountLinkItem>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // AccountNumber and AccountName keep a database NULL as null. The group strings fall
            // back to empty text instead.
            result.Add(new GroupAccountLinkItem(
                Convert.ToInt64(reader["NotificationAccountId"]),
                reader["AccountNumber"] is DBNull ? null : Convert.ToString(reader["AccountNumber"]),
                reader["AccountName"] is DBNull ? null : Convert.ToString(reader["AccountName"]),
                Convert.ToBoolean(reader["AccountEnabled"]),
                Convert.ToBoolean(reader["SourceReviewRequired"]),
                new AccountGroupItem(
                    Convert.ToInt64(reader["AccountGroupLinkId"]),
                    request.WhatsAppGroupId,
                    Convert.ToString(reader["ProviderGroupId"]) ?? string.Empty,
                    Convert.ToString(reader["GroupName"]) ?? string.Empty,
                    Convert.ToBoolean(reader["LinkEnabled"]),
                    Convert.ToBoolean(reader["GroupEnabled"]),
                    (byte[])reader["RowVer"])));
        }
        return result;
    }

    public async Task<IReadOnlyList<TemplateProducerOption>> ReadTemplateSourcesAsync(
        long groupId, long linkId, CancellationToken ct)
    {
        // Both ids must be positive; either failing throws the same exception.
        if (groupId <= 0 || linkId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(linkId));
        }
        using var connection = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        var kind = dialect.Marker("Kind", 0);
        var group = dialect.Marker("Group", 1);
        var link = dialect.Marker("Link", 2);
        // Requiring the link to belong to the given group means a link id from another group
        // returns an empty list. At most 100 sources are returned. The display name falls back
        // from account name to account number to exchange account id.
        command.CommandText = $@"SELECT TOP (100) p.ProducerId, p.DocumentType,
    COALESCE(a.AccountName, a.AccountNumber, a.ExchangeAccountId) AS Name
FROM dbo.TemplateDeliveryProducer p
INNER JOIN dbo.AccountGroupDeliverySetting s ON s.AccountGroupDeliverySettingId = p.ProducerId
INNER JOIN dbo.AccountGroupLink l ON l.AccountGroupLinkId = s.AccountGroupLinkId
INNER JOIN dbo.NotificationAccount a ON a.NotificationAccountId = l.NotificationAccountId
WHERE p.ProducerKind = {kind} AND l.WhatsAppGroupId = {group}
    AND l.AccountGroupLinkId = {link} AND a.DeletedUtc IS NULL
    AND {ActiveDailyEntryParentPredicate}
ORDER BY p.ProducerId, p.DocumentType;";
        // These ordinals must match the markers built above, even though binding happens after
        // CommandText is set.
        dialect.AddParameter(command, "Kind", 0, DbType.Byte, (byte)TemplateProducerKind.GroupRule);
        dialect.AddParameter(command, "Group", 1, DbType.Int64, groupId);
        dialect.AddParameter(command, "Link", 2, DbType.Int64, linkId);
        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var result = new List<TemplateProducerOption>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            result.Add(new TemplateProducerOption(
                new TemplateProducerKey(TemplateProducerKind.GroupRule, Convert.ToInt64(reader["ProducerId"])),
                (ManualTemplateDocumentKind)Convert.ToByte(reader["DocumentType"]),
                Convert.ToString(reader["Name"]) ?? string.Empty, groupId));
        }
        return result;
    }

    public async Task<IReadOnlyList<GroupAccountTemplateSummary>> ReadSourceSummariesAsync(
        long groupId, IReadOnlyList<long> linkIds, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(linkIds);
        var ids = linkIds.ToArray();
        // Accepts up to 100 distinct positive link ids. Duplicates, non-positive ids or more than
        // 100 ids throw.
        if (groupId <= 0 || ids.Length > 100 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
        {
            throw new ArgumentException("Invalid group source summary scope.");
        }
        // An empty list returns before any connection is opened. Without this, the IN clause would
        // be empty.
        if (ids.Length == 0)
        {
            return Array.Empty<GroupAccountTemplateSummary>();
        }
        using var connection = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        var group = dialect.Marker("Group", 0);
        dialect.AddParameter(command, "Group", 0, DbType.Int64, groupId);
        var markers = new List<string>();
        // Link parameters are named from their ordinal, which starts at 1 after Group. Three links
        // give Link1, Link2, Link3 and then Kind at ordinal 4.
        foreach (var link in ids)
        {
            var ordinal = command.Parameters.Count;
            var name = "Link" + ordinal;
            markers.Add(dialect.Marker(name, ordinal));
            dialect.AddParameter(command, name, ordinal, DbType.Int64, link);
        }
        var kindOrdinal = command.Parameters.Count;
        var kind = dialect.Marker("Kind", kindOrdinal);
        dialect.AddParameter(command, "Kind", kindOrdinal, DbType.Byte, (byte)TemplateProducerKind.GroupRule);
        // ROW_NUMBER numbers each link's sources by producer and document type, and SourceIndex <=
        // 100 caps every link at 100 rows. OUTER APPLY keeps sources that have no binding, leaving
        // the binding columns NULL. When one exists, it picks a single binding: a
        // producer-specific one (kind 2 with this producer id) outranks the default (kind 0, id 0)
        // through ProducerKind DESC.
        command.CommandText = $@"WITH sources AS
(
    SELECT l.AccountGroupLinkId, p.ProducerId, p.DocumentType, s.OperationCode, s.IsEnabled,
        COALESCE(a.AccountName, a.AccountNumber, a.ExchangeAccountId) AS Name,
        ROW_NUMBER() OVER (PARTITION BY l.AccountGroupLinkId ORDER BY p.ProducerId, p.DocumentType) AS SourceIndex
    FROM dbo.TemplateDeliveryProducer p
    INNER JOIN dbo.AccountGroupDeliverySetting s ON s.AccountGroupDeliverySettingId = p.ProducerId
    INNER JOIN dbo.AccountGroupLink l ON l.AccountGroupLinkId = s.AccountGroupLinkId
    INNER JOIN dbo.NotificationAccount a ON a.NotificationAccountId = l.NotificationAccountId
    WHERE l.WhatsAppGroupId = {group} AND l.AccountGroupLinkId IN ({string.Join(", ", markers)})
        AND p.ProducerKind = {kind} AND a.DeletedUtc IS NULL
        AND {ActiveDailyEntryParentPredicate}
)
SELECT s.AccountGroupLinkId, s.ProducerId, s.DocumentType, s.OperationCode, s.IsEnabled, s.Name,
    b.ProducerKind AS BindingProducerKind, b.DeliveryMethod, b.TemplateName,
    b.RevisionNumber, b.OutputType, b.TemplateId, b.RevisionId
FROM sources s
OUTER APPLY
(
    SELECT TOP (1) b.ProducerKind, b.DeliveryMethod, b.TemplateName, b.RevisionNumber,
        b.OutputType, b.TemplateId, b.RevisionId
    FROM dbo.TemplateDeliveryBinding b
    WHERE b.DocumentType = s.DocumentType
        AND ((b.ProducerKind = 2 AND b.ProducerId = s.ProducerId)
            OR (b.ProducerKind = 0 AND b.ProducerId = 0))
    ORDER BY b.ProducerKind DESC
) b
WHERE s.SourceIndex <= 100
ORDER BY s.AccountGroupLinkId DESC, s.SourceIndex;";
        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var result = new List<GroupAccountTemplateSummary>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // A NULL DeliveryMethod is read as "no binding found" and becomes the null method.
            var method = reader["DeliveryMethod"] is DBNull ? null : (DocumentDeliveryMethod?)Convert.ToByte(reader["DeliveryMethod"]);
            result.Add(new GroupAccountTemplateSummary(
                Convert.ToInt64(reader["AccountGroupLinkId"]),
                new TemplateProducerOption(new TemplateProducerKey(TemplateProducerKind.GroupRule,
                        Convert.ToInt64(reader["ProducerId"])),
                    (ManualTemplateDocumentKind)Convert.ToByte(reader["DocumentType"]),
                    Convert.ToString(reader["Name"]) ?? string.Empty, groupId),
                Convert.ToString(reader["OperationCode"]) ?? string.Empty,
                Convert.ToBoolean(reader["IsEnabled"]), method,
                method.HasValue && Convert.ToByte(reader["BindingProducerKind"]) == 0,
                reader["TemplateName"] is DBNull ? null : Convert.ToString(reader["TemplateName"]),
                reader["RevisionNumber"] is DBNull ? null : Convert.ToInt32(reader["RevisionNumber"]),
                reader["OutputType"] is DBNull ? null : (ProviderTemplateOutputType?)Convert.ToByte(reader["OutputType"]),
                reader["TemplateId"] is Guid templateId ? templateId : null,
                reader["RevisionId"] is Guid revisionId ? revisionId : null));
        }
        return result;
    }
}
