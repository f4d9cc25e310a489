/*
 * Loads the review settings for one account operation in one database round trip that returns
 * three result sets: the operation's all-documents flag, its document entries, and its template
 * delivery bindings. ReadAsync reads the sets in order and packs them into an
 * AccountOperationReviewSettings. If the operation row is missing, it throws PREVIEW_STALE.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class AccountOperationReviewReader
{
    internal static async Task<AccountOperationReviewSettings> ReadAsync(
        DbConnection connection,
        ISqlCommandDialect dialect,
        long accountId,
        long operationId,
        CancellationToken cancellationToken)
    {
        // The reader takes these three SELECTs by position, so their order and column order must
        // not change. The second set joins two kinds of row: document settings (name, enabled,
        // null direction, null JSON) and daily-entry rules (null name, enabled, direction, JSON).
        // Rule rows appear only when the operation's code is DailyEntry. A binding matches in one
        // of two ways: ProducerKind 1 with the operation's id, or ProducerKind 5 with a
        // non-deleted rule scoped to this account.
        const string sql = """
SELECT AllDocumentsEnabled FROM dbo.AccountOperationSetting
WHERE NotificationAccountId = @Account AND AccountOperationSettingId = @Operation;

SELECT document.SourceDocumentName, document.IsEnabled, CAST(NULL AS tinyint), CAST(NULL AS nvarchar(max))
FROM dbo.AccountDocumentSetting document JOIN dbo.AccountOperationSetting operation
    ON operation.NotificationAccountId = document.NotificationAccountId
        AND operation.OperationCode = document.OperationCode
WHERE operation.NotificationAccountId = @Account AND operation.AccountOperationSettingId = @Operation
UNION ALL
SELECT NULL, documentRule.IsEnabled, documentRule.Direction, documentRule.DocumentJson FROM dbo.DailyEntryDocumentRule documentRule
WHERE documentRule.ScopeKind = 1 AND documentRule.OwnerId = @Account AND documentRule.IsDeleted = 0
    AND EXISTS (SELECT 1 FROM dbo.AccountOperationSetting WHERE NotificationAccountId = @Account
        AND AccountOperationSettingId = @Operation AND OperationCode = N'DailyEntry');

SELECT binding.ProducerKind, binding.TemplateName, binding.RevisionNumber,
    binding.DeliveryMethod, binding.OutputType
FROM dbo.TemplateDeliveryBinding binding
WHERE EXISTS (SELECT 1 FROM dbo.AccountOperationSetting operation
    WHERE operation.NotificationAccountId = @Account AND operation.AccountOperationSettingId = @Operation
        AND ((binding.ProducerKind = 1 AND binding.ProducerId = operation.AccountOperationSettingId)
            OR (binding.ProducerKind = 5 AND operation.OperationCode = N'DailyEntry' AND EXISTS (
                SELECT 1 FROM dbo.DailyEntryDocumentRule documentRule WHERE documentRule.DailyEntryRuleId = binding.ProducerId
                    AND documentRule.ScopeKind = 1 AND documentRule.OwnerId = @Account AND documentRule.IsDeleted = 0))))
ORDER BY binding.ProducerKind, binding.ProducerId;
""";
        using (var command = TemplateSql.Command(
            connection,
            null,
            dialect,
            sql,
            ("Account", DbType.Int64, accountId),
            ("Operation", DbType.Int64, operationId)))
        {
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // An empty first set means the account and operation ids no longer match a setting
            // row, so the read stops before the later sets are touched.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("PREVIEW_STALE");
            bool allDocuments = Convert.ToBoolean(reader[0]);
            var documents = new List<AccountDocumentReviewItem>();
            await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Setting rows carry their name here. Rule rows have null here and take their name
                // from the JSON in column 3.
                string? documentName = reader.IsDBNull(0) ? null : reader.GetString(0);
                bool valid = true;
                if (!reader.IsDBNull(3))
                {
                    try
                    {
                        // The rule's JSON becomes a key whose DocumentKey becomes the name. JSON
                        // that is the literal null gives a null key, so the item is invalid and
                        // has no name. Malformed JSON, or an ArgumentException such as one from
                        // Validate, is caught and marks the item invalid; the name stays null
                        // because the assignment below is never reached.
                        var key = JsonSerializer.Deserialize<DailyEntrySourceDocumentKey>(reader.GetString(3));
                        key?.Validate();
                        documentName = key?.DocumentKey;
                        valid = key is not null;
                    }
                    catch (Exception exception) when (exception is JsonException or ArgumentException) { valid = false; }
                }
                // The direction is null for setting rows and a byte for rule rows.
                documents.Add(new AccountDocumentReviewItem(
                    documentName, Convert.ToBoolean(reader[1]), reader.IsDBNull(2) ? null : Convert.ToByte(reader[2])) { IsValid = valid });
            }
            var templates = new List<AccountTemplateReviewItem>();
            await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // ProducerKind 5 flags a binding owned by a daily-entry rule rather than by the
                // operation itself. The delivery method is read as required, while the template
                // name, revision and output type may be null.
                templates.Add(new AccountTemplateReviewItem(
                    Convert.ToByte(reader[0]) == 5,
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    reader.IsDBNull(2) ? null : Convert.ToInt32(reader[2]),
                    Convert.ToByte(reader[3]),
                    reader.IsDBNull(4) ? null : Convert.ToByte(reader[4])));
            }
            // The lists keep the SQL row order, which for templates is by producer kind and then
            // producer id.
            return new AccountOperationReviewSettings(
                allDocuments,
                documents,
                templates);
        }
    }
}
