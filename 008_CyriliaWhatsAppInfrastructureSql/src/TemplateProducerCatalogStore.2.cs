/*
 * Provides a paged, searchable list of the template producers of one kind, plus a helper that
 * turns @name SQL into dialect-specific parameter markers. SearchAsync validates its input, then
 * either builds manual-message options in memory or runs one parameterized query. That query joins
 * each producer kind to the tables that supply its display name, filters by kind and text, and
 * pages by row number. TemplateSql.Command lets callers write @name placeholders once for any
 * dialect.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class TemplateProducerCatalogStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect) : ITemplateProducerCatalog
{
    public async Task<IReadOnlyList<TemplateProducerOption>> SearchAsync(
        TemplateProducerKind kind,
        string? search,
        int skip,
        int take,
        CancellationToken ct)
    {
        // Limits: skip at least 0, take from 1 to 100, search at most 200 characters, checked
        // before trimming.
        if (!Enum.IsDefined(kind) || skip < 0 || take is < 1 or > 100 || search?.Length > 200)
            throw new ArgumentException("Invalid producer search.");
        search = search?.Trim() ?? "";

        // Manual messages produce one option per ManualTemplateDocumentKind value, each with
        // producer id 0 and the same fixed display name. The search therefore keeps either all of
        // them or none.
        if (kind == TemplateProducerKind.ManualMessage)
            return Enum.GetValues<ManualTemplateDocumentKind>()
                .Select(t => new TemplateProducerOption(new TemplateProducerKey(kind, 0), t, "افتراضي النوع", null))
                .Where(x => x.DisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Skip(skip).Take(take).ToArray();

        var (join, nameExpression) = kind switch
        {
            TemplateProducerKind.DailyEntry => ("JOIN dbo.DailyEntryDocumentRule s ON s.DailyEntryRuleId=p.ProducerId LEFT JOIN dbo.AccountGroupLink l ON s.ScopeKind=2 AND l.AccountGroupLinkId=s.OwnerId LEFT JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=l.WhatsAppGroupId LEFT JOIN dbo.NotificationAccount a ON a.NotificationAccountId=CASE WHEN s.ScopeKind=1 THEN s.OwnerId ELSE l.NotificationAccountId END", "COALESCE(g.GroupName+N' / ',N'')+COALESCE(a.AccountName,N'عام')+N' / #'+CONVERT(nvarchar(20),s.DailyEntryRuleId)"),
            TemplateProducerKind.NotificationAccount => ("JOIN dbo.AccountOperationSetting s ON s.AccountOperationSettingId=p.ProducerId JOIN dbo.NotificationAccount a ON a.NotificationAccountId=s.NotificationAccountId", "a.AccountName+N' ('+COALESCE(a.AccountNumber,a.ExchangeAccountId)+N')'"),
            TemplateProducerKind.AccountGroup => ("JOIN dbo.AccountGroupDeliverySetting s ON s.AccountGroupDeliverySettingId=p.ProducerId JOIN dbo.AccountGroupLink l ON l.AccountGroupLinkId=s.AccountGroupLinkId JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=l.WhatsAppGroupId JOIN dbo.NotificationAccount a ON a.NotificationAccountId=l.NotificationAccountId", "g.GroupName+N' / '+a.AccountName+N' ('+COALESCE(a.AccountNumber,a.ExchangeAccountId)+N')'"),
            TemplateProducerKind.ScheduledJob => ("JOIN dbo.ScheduledJob s ON s.ScheduledJobId=p.ProducerId", "s.DisplayName"),
            _ => ("JOIN dbo.AutoReplyCommand s ON s.AutoReplyCommandId=p.ProducerId", "s.ServiceName")
        };
        // Only the kinds that join dbo.WhatsAppGroup have a group id; the rest select a typed NULL
        // so every branch returns the same columns.
        string w = kind is TemplateProducerKind.AccountGroup or TemplateProducerKind.DailyEntry ? "g.WhatsAppGroupId" : "CAST(NULL AS bigint)";
        // The soft-delete filter applies only to kinds that join NotificationAccount. For
        // DailyEntry that join is a LEFT JOIN, so rows with no account also pass.
        string active = kind is TemplateProducerKind.NotificationAccount or TemplateProducerKind.AccountGroup or TemplateProducerKind.DailyEntry ? " AND a.DeletedUtc IS NULL" : "";
        using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
        using var cmd = connection.CreateCommand();
        // Each call takes the current parameter count as its index. Markers are produced left to
        // right in the same order they appear in the SQL, which positional dialects need.
        string Param(string name, DbType type, object value)
        {
            int i = cmd.Parameters.Count;
            dialect.AddParameter(cmd, name, i, type, value);
            return dialect.Marker(name, i);
        }
        // The Empty flag makes an empty search match every row without relying on CHARINDEX.
        // Paging keeps rows where rn is greater than skip and at most skip plus take, so skip 20
        // and take 10 return rows 21 to 30. The end value is a long so the sum cannot overflow an
        // int.
        cmd.CommandText = $"WITH candidates AS (SELECT p.ProducerId,p.DocumentType,{nameExpression} Name,{w} WhatsAppGroupId,ROW_NUMBER() OVER(ORDER BY p.ProducerId,p.DocumentType) rn FROM dbo.TemplateDeliveryProducer p {join} WHERE p.ProducerKind={Param("Kind", DbType.Byte, (byte)kind)}{active} AND ({Param("Empty", DbType.Boolean, search.Length == 0)}=1 OR CHARINDEX({Param("Search", DbType.String, search)},{nameExpression})>0)) SELECT ProducerId,DocumentType,Name,WhatsAppGroupId FROM candidates WHERE rn>{Param("Skip", DbType.Int32, skip)} AND rn<={Param("End", DbType.Int64, (long)skip + take)} ORDER BY rn;";
        using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var rows = new List<TemplateProducerOption>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            rows.Add(new(new(kind, Convert.ToInt64(reader["ProducerId"])), (ManualTemplateDocumentKind)Convert.ToByte(reader["DocumentType"]), Convert.ToString(reader["Name"]) ?? "", reader["WhatsAppGroupId"] is DBNull ? null : Convert.ToInt64(reader["WhatsAppGroupId"])));
        return rows;
    }
}
internal static class TemplateSql
{
    internal static DbCommand Command(DbConnection connection, DbTransaction transaction,
        ISqlCommandDialect dialect, string sql, params (string Name, System.Data.DbType Type, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        int index = 0;
        var markers = new Dictionary<string, string>(StringComparer.Ordinal);
        command.CommandText = System.Text.RegularExpressions.Regex.Replace(
            sql, @"@[A-Za-z][A-Za-z0-9_]*",
            match =>
            {
                var name = match.Value[1..];
                var parameter = parameters.FirstOrDefault(x => x.Name == name);
                if (parameter.Name is null)
                    return match.Value;
                var marker = dialect.Marker(name, index);
                // With named markers, a repeated name reuses its first marker and binding. With
                // the positional "?" marker, every occurrence adds another parameter, because
                // positional values bind by order.
                if (marker != "?" && markers.TryGetValue(name, out var existing))
                    return existing;
                dialect.AddParameter(command, name, index++, parameter.Type, parameter.Value ?? DBNull.Value);
                markers[name] = marker;
                return marker;
            });
        return command;
    }
}
