/*
 * Lists the template delivery producers of one kind as display options, filtered by search text
 * and paged by skip and take. Type defaults are built in memory from the document-kind enum. Every
 * other kind gets its own joins and name expression spliced into one SQL query with dialect-made
 * parameter markers, and each returned row is mapped to an option.
 */
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

public sealed class TemplateProducerCatalogStore : ITemplateProducerCatalog
{
    private ISqlConnectionFactory connectionFactory;
    private ISqlCommandDialect commandDialect;

    public TemplateProducerCatalogStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    {
        connectionFactory = factory;
        commandDialect = dialect;
    }

    public async Task<IReadOnlyList<TemplateProducerOption>> SearchAsync(
        TemplateProducerKind kind, string search, int skip, int take, CancellationToken ct)
    {
        // Rejects undefined kinds, negative skip, take outside 1 to 100 and search over 200
        // characters. A null search passes because null compared with 200 is false, and length is
        // checked before trimming, so padding counts.
        if (!Enum.IsDefined(typeof(TemplateProducerKind), kind) || skip < 0
            || take is < 1 or > 100 || search?.Length > 200)
            throw new ArgumentException("Invalid producer search.");
        // From here search is never null, and an empty string means no filter.
        search = search?.Trim() ?? "";
        // Type defaults have no rows to query: each document kind becomes one option with producer
        // id 0, filtered case-insensitively and paged in memory. An empty search matches every
        // option because IndexOf of an empty string is 0.
        if (kind == TemplateProducerKind.TypeDefault)
            return Enum.GetValues<ManualTemplateDocumentKind>()
                .Select(t => new TemplateProducerOption(new TemplateProducerKey(kind, 0), t, "افتراضي النوع"))
                .Where(x => x.DisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Skip(skip).Take(take).ToArray();
        // Picks the joins from the producer table to the kind's own table and the expression that
        // builds the display name, which is also what the search matches. Any kind not named falls
        // to the auto-reply join.
        var (source, name) = kind switch
        {
            TemplateProducerKind.DailyEntryRule => ("JOIN dbo.DailyEntryDocumentRule s ON s.DailyEntryRuleId=p.ProducerId " +
                "LEFT JOIN dbo.AccountGroupLink l ON s.ScopeKind=2 AND l.AccountGroupLinkId=s.OwnerId " +
                "LEFT JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=l.WhatsAppGroupId " +
                "LEFT JOIN dbo.NotificationAccount a ON a.NotificationAccountId=CASE WHEN s.ScopeKind=1 THEN s.OwnerId ELSE l.NotificationAccountId END",
                "COALESCE(g.GroupName+N' / ',N'')+COALESCE(a.AccountName,N'عام')+N' / #'+CONVERT(nvarchar(20),s.DailyEntryRuleId)"),
            TemplateProducerKind.AccountOperation => ("JOIN dbo.AccountOperationSetting s ON s.AccountOperationSettingId=p.ProducerId " +
                "JOIN dbo.NotificationAccount a ON a.NotificationAccountId=s.NotificationAccountId",
                "a.AccountName+N' ('+COALESCE(a.AccountNumber,a.ExchangeAccountId)+N')'"),
            TemplateProducerKind.GroupRule => ("JOIN dbo.AccountGroupDeliverySetting s ON s.AccountGroupDeliverySettingId=p.ProducerId " +
                "JOIN dbo.AccountGroupLink l ON l.AccountGroupLinkId=s.AccountGroupLinkId " +
                "JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=l.WhatsAppGroupId " +
                "JOIN dbo.NotificationAccount a ON a.NotificationAccountId=l.NotificationAccountId",
                "g.GroupName+N' / '+a.AccountName+N' ('+COALESCE(a.AccountNumber,a.ExchangeAccountId)+N')'"),
            TemplateProducerKind.ScheduledJob => ("JOIN dbo.ScheduledJob s ON s.ScheduledJobId=p.ProducerId", "s.DisplayName"),
            _ => ("JOIN dbo.AutoReplyCommand s ON s.AutoReplyCommandId=p.ProducerId", "s.ServiceName")
        };
        // Kinds without group, account or link joins still return these columns as typed NULLs, so
        // the reader can read all three by name.
        var selectedGroup = kind is TemplateProducerKind.GroupRule or TemplateProducerKind.DailyEntryRule
            ? "g.WhatsAppGroupId" : "CAST(NULL AS bigint)";
        var selectedAccount = kind is TemplateProducerKind.AccountOperation or TemplateProducerKind.GroupRule or TemplateProducerKind.DailyEntryRule
            ? "a.NotificationAccountId" : "CAST(NULL AS bigint)";
        var selectedLink = kind is TemplateProducerKind.GroupRule or TemplateProducerKind.DailyEntryRule
            ? "l.AccountGroupLinkId" : "CAST(NULL AS bigint)";
        // Only kinds that join the account alias can exclude deleted accounts.
        var activeAccount = kind is TemplateProducerKind.AccountOperation
            or TemplateProducerKind.GroupRule or TemplateProducerKind.DailyEntryRule
            ? " AND a.DeletedUtc IS NULL" : "";
        await using var connection = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        // Adds a parameter at the next index, taken from the current count, and returns the marker
        // to splice into the SQL.
        string P(string name, DbType type, object value) {
            var i = cmd.Parameters.Count; commandDialect.AddParameter(cmd, name, i, type, value); return commandDialect.Marker(name, i);
        }
        var k = P("Kind", DbType.Byte, (byte)kind);
        // Tells the SQL whether search is empty, so it can skip the CHARINDEX test.
        var hasSearch = P("Empty", DbType.Boolean, search.Length == 0);
        var needle = P("Search", DbType.String, search);
        var skipParam = P("Skip", DbType.Int32, skip);
        // Computed as long so a large skip plus take cannot overflow. For skip 20 and take 10 the
        // query keeps row numbers 21 through 30.
        var end = P("End", DbType.Int64, (long)skip + take);
        // Numbers the matching rows by producer id, then document type, and returns the requested
        // window in that order. The NOT EXISTS tests drop rows with ProducerKind 1 whose operation
        // setting or account is deleted, and rows with ProducerKind 5 whose rule resolves, through
        // scope and link, to a deleted DailyEntry operation.
        cmd.CommandText = $@"WITH candidates AS
(
    SELECT p.ProducerId, p.DocumentType, {name} AS Name,
           {selectedGroup} AS WhatsAppGroupId, {selectedAccount} AS NotificationAccountId,
           {selectedLink} AS AccountGroupLinkId,
           ROW_NUMBER() OVER (ORDER BY p.ProducerId, p.DocumentType) AS rn
    FROM dbo.TemplateDeliveryProducer p
    {source}
    WHERE {@"NOT EXISTS (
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
    WHERE p.ProducerKind = 5 AND documentRule.DailyEntryRuleId = p.ProducerId AND operation.DeletedUtc IS NOT NULL)"}
      AND p.ProducerKind = {k}{activeAccount}
      AND ({hasSearch} = 1 OR CHARINDEX({needle}, {name}) > 0)
)
SELECT ProducerId, DocumentType, Name, WhatsAppGroupId, NotificationAccountId, AccountGroupLinkId
FROM candidates
WHERE rn > {skipParam} AND rn <= {end}
ORDER BY rn;";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var result = new List<TemplateProducerOption>();
        // Ids are DBNull for typed-NULL columns and for unmatched left joins, and both become
        // null. A null name becomes an empty string.
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            result.Add(new TemplateProducerOption(
                new TemplateProducerKey(kind, Convert.ToInt64(reader["ProducerId"])),
                (ManualTemplateDocumentKind)Convert.ToByte(reader["DocumentType"]),
                Convert.ToString(reader["Name"]) ?? "",
                reader["WhatsAppGroupId"] is DBNull ? null : Convert.ToInt64(reader["WhatsAppGroupId"]),
                reader["NotificationAccountId"] is DBNull ? null : Convert.ToInt64(reader["NotificationAccountId"]),
                reader["AccountGroupLinkId"] is DBNull ? null : Convert.ToInt64(reader["AccountGroupLinkId"])));
        return result;
    }
}
