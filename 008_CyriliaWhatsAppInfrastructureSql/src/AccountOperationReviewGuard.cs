/*
 * Checks whether an account's live operations can run as configured and returns the first review
 * code found, or null when every check passes. One query lists enabled, undeleted operations with
 * a revision above zero, optionally narrowed to one code, and flags any whose destination policy
 * lacks a usable phone or group. For each remaining operation it then looks for a completed
 * lifecycle change whose stored result asked for document review, and it validates each of the
 * operation's template bindings. Checking stops at the first failure, so the order of the checks
 * decides which code is reported.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
internal static class AccountOperationReviewGuard
{
    /// <summary>
    /// A null operationCode checks every matching operation; an account with none returns null.
    /// </summary>
    internal static async Task<string?> ReadErrorAsync(DbConnection connection, DbTransaction transaction,
        ISqlCommandDialect dialect, long accountId, string? operationCode, CancellationToken cancellationToken)
    {
        // Column 3 is 1 when a phone is needed (policy 0 or 2) and no enabled phone fits the
        // selection mode (1 any, 0 primary, 2 selected). It is also 1 when a group is needed
        // (policy 1 or 2) and no enabled link to an enabled group exists. Example: policy 2 with
        // an enabled primary phone but no group link passes the first test, fails the second and
        // yields 1.
        using var operationCommand = TemplateSql.Command(connection, transaction, dialect,
            """
            SELECT operation.AccountOperationSettingId, operation.OperationCode, operation.ContentMode,
                CASE WHEN operation.DestinationPolicy IN (0, 2) AND NOT EXISTS (
                    SELECT 1 FROM dbo.AccountPhone phone WHERE phone.NotificationAccountId = @Account
                        AND phone.IsEnabled = 1 AND (operation.PhoneSelectionMode = 1
                            OR (operation.PhoneSelectionMode = 0 AND phone.IsPrimary = 1)
                            OR (operation.PhoneSelectionMode = 2 AND phone.IsSelected = 1))) THEN 1
                WHEN operation.DestinationPolicy IN (1, 2) AND NOT EXISTS (
                    SELECT 1 FROM dbo.AccountGroupLink link JOIN dbo.WhatsAppGroup destination
                        ON destination.WhatsAppGroupId = link.WhatsAppGroupId AND destination.IsEnabled = 1
                    WHERE link.NotificationAccountId = @Account AND link.IsEnabled = 1) THEN 1 ELSE 0 END
            FROM dbo.AccountOperationSetting operation
            WHERE operation.NotificationAccountId = @Account AND operation.DeletedUtc IS NULL
                AND operation.OperationRevision > 0 AND operation.IsEnabled = 1
                AND (@Code IS NULL OR operation.OperationCode = @Code);
            """, ("Account", DbType.Int64, accountId), ("Code", DbType.String, operationCode));
        // Rows are buffered so the reader is closed before the per-operation commands run on the
        // same connection.
        var operations = new List<(long Id, string Code, byte Mode)>();
        using (var reader = await operationCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Returns on the first flagged row, before any provenance or binding check is
                // made.
                if (Convert.ToBoolean(reader[3])) return "OPERATION_DESTINATION_REQUIRES_REVIEW";
                operations.Add((Convert.ToInt64(reader[0]), reader.GetString(1), Convert.ToByte(reader[2])));
            }
        foreach (var operation in operations)
        {
            // Finds completed changes (ChangeKind 1, State 1) into this account in which the
            // operation does not enable all documents and has an enabled document setting created
            // no later than the change completed.
            using var provenanceCommand = TemplateSql.Command(connection, transaction, dialect,
                """
                SELECT change.ResultMetadata FROM dbo.AccountLifecycleChange change
                WHERE change.TargetAccountId = @Account AND change.ChangeKind = 1 AND change.State = 1
                    AND EXISTS (SELECT 1 FROM dbo.AccountDocumentSetting document
                        JOIN dbo.AccountOperationSetting operation ON operation.NotificationAccountId = @Account
                            AND operation.OperationCode = document.OperationCode AND operation.AllDocumentsEnabled = 0
                        WHERE document.NotificationAccountId = @Account AND operation.AccountOperationSettingId = @Operation
                            AND document.IsEnabled = 1 AND document.CreatedUtc <= change.CompletedUtc);
                """,
                ("Account", DbType.Int64, accountId), ("Operation", DbType.Int64, operation.Id));
            using (var reader = await provenanceCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Only a result for this same operation id that carries the document review
                    // code counts, so results for other operations are ignored.
                    var metadata = JsonSerializer.Deserialize<AccountLifecycleResult>(reader.GetString(0));
                    if (metadata?.OperationId == operation.Id &&
                        metadata.ReviewCodes.Contains("DOCUMENT_DEPENDENCIES_REQUIRE_REVIEW")) return "DOCUMENT_DEPENDENCIES_REQUIRE_REVIEW";
                }
            // Kind 1 bindings belong to the operation directly. Kind 5 bindings are included only
            // for DailyEntry, and only when they belong to this account's live, enabled,
            // account-scoped daily rules.
            using var bindingCommand = TemplateSql.Command(connection, transaction, dialect,
                """
                SELECT binding.* FROM dbo.TemplateDeliveryBinding binding
                WHERE (binding.ProducerKind = 1 AND binding.ProducerId = @Operation)
                    OR (binding.ProducerKind = 5 AND @Code = N'DailyEntry' AND EXISTS (
                        SELECT 1 FROM dbo.DailyEntryDocumentRule documentRule WHERE documentRule.DailyEntryRuleId = binding.ProducerId
                            AND documentRule.ScopeKind = 1 AND documentRule.OwnerId = @Account AND documentRule.IsDeleted = 0 AND documentRule.IsEnabled = 1));
                """, ("Operation", DbType.Int64, operation.Id), ("Code", DbType.String, operation.Code),
                ("Account", DbType.Int64, accountId));
            using var bindings = await bindingCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await bindings.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only argument, invalid-operation and JSON errors map to the template review
                // code; any other exception propagates.
                try
                {
                    // The DocumentType column chooses the document kind passed to the reader;
                    // DailyEntry bindings skip the content-mode check.
                    var binding = TemplateDeliveryBindingStore.ReadBinding(bindings, (ManualTemplateDocumentKind)Convert.ToByte(bindings["DocumentType"]));
                    binding.Validate(false);
                    if (operation.Code != "DailyEntry") TemplateTransferContent.Validate(binding, (TransferDeliveryContentMode)operation.Mode);
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException)
                { return "TEMPLATE_DEPENDENCIES_REQUIRE_REVIEW"; }
            }
        }
        // Reached only when no operation failed any check.
        return null;
    }
}
