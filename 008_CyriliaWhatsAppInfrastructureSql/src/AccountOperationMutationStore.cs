/*
 * Copies an account operation setting to another account, or tombstones or restores it, inside a
 * connection and transaction the caller supplies, and reports whether transferred documents need
 * review. With a target account, ApplyAsync first copies or revives the operation row on that
 * account. It then replaces that account's document settings and the operation's template bindings
 * with the source's. For DailyEntry operations it also copies the account-level daily rules and
 * their bindings. Any action other than Copy then changes the source row, and the method ends by
 * checking provenance and reading the resulting row version.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal sealed class AccountOperationMutationStore(ISqlCommandDialect dialect)
{
    private readonly ISqlCommandDialect dialect = dialect;
    /// <summary>
    /// Applies add, update and delete within the caller-owned transaction.
    /// Add clones row bindings under fresh destination scopes so later source
    /// edits cannot leak; a tombstone transfer keeps the stable identity for
    /// auditing and reuse. Changed provenance flags transferred documents for review.
    /// </summary>
    internal async Task<AccountLifecycleResult> ApplyAsync(
        DbConnection connection,
        DbTransaction transaction,
        AccountOperationRequest request,
        long sourceAccountId,
        CancellationToken cancellationToken)
    {
        // Only asked for transfers: with no target account the && short-circuits and the
        // provenance guard is never queried. Its answer is ORed into the final review flag.
        var inheritedReview = request.TargetAccountId.HasValue &&
            await AccountDocumentProvenanceGuard.RequiresReviewAsync(
                connection,
                transaction,
                dialect,
                sourceAccountId,
                request.OperationId,
                cancellationToken).ConfigureAwait(false);
        // Without a target account the result and the row version refer to the source operation
        // itself; a transfer overwrites this with the target account's operation id.
        long targetId = request.OperationId;
        if (request.TargetAccountId is long targetAccountId)
        {
            // Matches the target row by OperationCode on the target account. A missing row is
            // inserted disabled at revision 1. An existing row is rewritten only when it is
            // tombstoned, which revives it disabled with the same id, a bumped revision and
            // cleared daily-entry fields. A live target row keeps its own settings. Either way the
            // target's document settings for that code are deleted and replaced by the source's,
            // keeping each source CreatedUtc.
            using var copy = TemplateSql.Command(connection, transaction, dialect,
                """
                DECLARE @TargetOperation bigint;
                SELECT @TargetOperation = target.AccountOperationSettingId
                FROM dbo.AccountOperationSetting target JOIN dbo.AccountOperationSetting source
                    ON target.OperationCode = source.OperationCode
                WHERE source.AccountOperationSettingId = @Source AND target.NotificationAccountId = @Target;
                IF @TargetOperation IS NULL
                BEGIN
                    INSERT dbo.AccountOperationSetting(NotificationAccountId, OperationCode, IsEnabled, ShowBalance,
                        PhoneSelectionMode, AllDocumentsEnabled, DestinationPolicy, ContentMode, RenderFormat,
                        OperationRevision, CreatedUtc, UpdatedUtc)
                    SELECT @Target, OperationCode, 0, ShowBalance, PhoneSelectionMode, AllDocumentsEnabled,
                        DestinationPolicy, ContentMode, RenderFormat, 1, SYSUTCDATETIME(), SYSUTCDATETIME()
                    FROM dbo.AccountOperationSetting WHERE AccountOperationSettingId = @Source;
                    SET @TargetOperation = SCOPE_IDENTITY();
                END
                ELSE
                    UPDATE target SET DeletedUtc = NULL, DeletedBy = NULL, IsEnabled = 0,
                        OperationRevision = target.OperationRevision + 1, ShowBalance = source.ShowBalance,
                        PhoneSelectionMode = source.PhoneSelectionMode, AllDocumentsEnabled = source.AllDocumentsEnabled,
                        DestinationPolicy = source.DestinationPolicy, ContentMode = source.ContentMode,
                        RenderFormat = source.RenderFormat, DailyEntryStartDetailId = NULL, DailyEntryActivatedUtc = NULL,
                        UpdatedUtc = SYSUTCDATETIME()
                    FROM dbo.AccountOperationSetting target JOIN dbo.AccountOperationSetting source
                        ON source.AccountOperationSettingId = @Source
                    WHERE target.AccountOperationSettingId = @TargetOperation AND target.DeletedUtc IS NOT NULL;

                DELETE document FROM dbo.AccountDocumentSetting document
                JOIN dbo.AccountOperationSetting operation ON operation.OperationCode = document.OperationCode
                WHERE operation.AccountOperationSettingId = @Source AND document.NotificationAccountId = @Target;
                INSERT dbo.AccountDocumentSetting(NotificationAccountId, OperationCode, SourceDocumentId,
                    SourceDocumentName, IsEnabled, CreatedUtc)
                SELECT @Target, document.OperationCode, document.SourceDocumentId, document.SourceDocumentName,
                    document.IsEnabled, document.CreatedUtc
                FROM dbo.AccountDocumentSetting document JOIN dbo.AccountOperationSetting operation
                    ON operation.NotificationAccountId = document.NotificationAccountId
                        AND operation.OperationCode = document.OperationCode
                WHERE operation.AccountOperationSettingId = @Source;
                SELECT @TargetOperation;
                """,
                ("Source", DbType.Int64, request.OperationId),
                ("Target", DbType.Int64, targetAccountId));
            // The assignment SELECT and the DML statements return no result set, so the scalar is
            // the final SELECT of @TargetOperation, which is declared bigint.
            targetId = Convert.ToInt64(await copy.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            // Producer kind 1 keys bindings by operation id; the target operation's bindings are
            // replaced by the source's even when the target row was already live.
            await CopyBindingAsync(connection, transaction, 1, request.OperationId, targetId, cancellationToken)
                .ConfigureAwait(false);
            // Needs the source operation id because the daily rules are copied only when that
            // operation's code is DailyEntry.
            await CopyDailyRulesAsync(connection, transaction, request.OperationId, sourceAccountId,
                request.TargetAccountId.Value, cancellationToken).ConfigureAwait(false);
        }

        // This runs after any transfer and changes the source row, so a transfer with a non-Copy
        // action leaves the target copy in place and disables the source.
        if (request.Action != AccountOperationAction.Copy)
        {
            // A tombstone is inactive; restore clears the tombstone but leaves
            // the row disabled and keeps the same identity.
            using var update = TemplateSql.Command(connection, transaction, dialect,
                """
                UPDATE dbo.AccountOperationSetting SET IsEnabled = 0, OperationRevision = OperationRevision + 1,
                    DeletedUtc = CASE WHEN @Restore = 1 THEN NULL ELSE SYSUTCDATETIME() END,
                    DeletedBy = CASE WHEN @Restore = 1 THEN NULL ELSE @Actor END,
                    DailyEntryStartDetailId = NULL, DailyEntryActivatedUtc = NULL, UpdatedUtc = SYSUTCDATETIME()
                WHERE AccountOperationSettingId = @Operation;
                """,
                ("Restore", DbType.Boolean, request.Action == AccountOperationAction.Restore),
                ("Actor", DbType.String, request.OperatorName),
                ("Operation", DbType.Int64, request.OperationId));
            // Every non-Copy action also bumps OperationRevision and clears the daily-entry
            // activation, so even a restore yields a new revision.
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Counts a row only when the two accounts differ in SourceIdentity or SourceSchema and the
        // target now holds document settings for the operation's code. With no target account
        // @Target is null, the join matches nothing and the count is 0, so only the inherited flag
        // can raise review.
        using var review = TemplateSql.Command(connection, transaction, dialect,
            """
            SELECT COUNT(*) FROM dbo.NotificationAccount source JOIN dbo.NotificationAccount target
                ON target.NotificationAccountId = @Target
            WHERE source.NotificationAccountId = @Source
                AND (source.SourceIdentity <> target.SourceIdentity OR source.SourceSchema <> target.SourceSchema)
                AND EXISTS (SELECT 1 FROM dbo.AccountDocumentSetting document
                    JOIN dbo.AccountOperationSetting operation ON operation.OperationCode = document.OperationCode
                    WHERE operation.AccountOperationSettingId = @Operation
                        AND document.NotificationAccountId = @Target);
            """,
            ("Target", DbType.Int64, request.TargetAccountId), ("Source", DbType.Int64, sourceAccountId),
            ("Operation", DbType.Int64, request.OperationId));
        var needsReview = Convert.ToInt32(await review.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0
            || inheritedReview;
        // targetId is the copied operation for transfers and the source operation otherwise; its
        // RowVer is read after all updates, so it is the version that is returned.
        using var version = TemplateSql.Command(connection, transaction, dialect,
            "SELECT RowVer FROM dbo.AccountOperationSetting WHERE AccountOperationSettingId = @Operation;",
            ("Operation", DbType.Int64, targetId));
        // Review is reported only through ReviewCodes; AccountOperationReviewGuard looks for this
        // same code in the AccountLifecycleResult it deserializes from stored change metadata.
        return new AccountLifecycleResult(true, false, null, request.TargetAccountId ?? sourceAccountId, targetId,
            (byte[]?)await version.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))
        { ReviewCodes = needsReview ? ["DOCUMENT_DEPENDENCIES_REQUIRE_REVIEW"] : [] };
    }

    /// <summary>
    /// Replaces the target account's account-scoped (ScopeKind 1) daily entry rules with copies of
    /// the source account's live rules.
    /// </summary>
    private async Task CopyDailyRulesAsync(DbConnection connection, DbTransaction transaction,
        long sourceOperationId, long sourceAccountId, long targetAccountId, CancellationToken cancellationToken)
    {
        // If the source operation is not DailyEntry the batch RETURNs before any result set, so
        // the reader yields no ids and no rules are touched. Target rules are marked deleted and
        // disabled rather than removed.
        using var command = TemplateSql.Command(connection, transaction, dialect,
            """
            IF NOT EXISTS (SELECT 1 FROM dbo.AccountOperationSetting
                WHERE AccountOperationSettingId = @Operation AND OperationCode = N'DailyEntry') RETURN;
            UPDATE dbo.DailyEntryDocumentRule SET IsDeleted = 1, IsEnabled = 0, UpdatedUtc = SYSUTCDATETIME()
            WHERE ScopeKind = 1 AND OwnerId = @Target AND IsDeleted = 0;
            SELECT DailyEntryRuleId FROM dbo.DailyEntryDocumentRule
            WHERE ScopeKind = 1 AND OwnerId = @Source AND IsDeleted = 0 ORDER BY DailyEntryRuleId;
            """,
            ("Operation", DbType.Int64, sourceOperationId), ("Target", DbType.Int64, targetAccountId),
            ("Source", DbType.Int64, sourceAccountId));
        // Ids are buffered and the reader disposed before the copy loop, because further commands
        // on the same connection cannot run while a reader is open unless MARS is enabled.
        var ruleIds = new List<long>();
        using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) ruleIds.Add(Convert.ToInt64(reader[0]));
        foreach (var sourceRuleId in ruleIds)
        {
            // Each copy gets a fresh identity and keeps the source rule's IsEnabled. CONVERT turns
            // SCOPE_IDENTITY's numeric result into bigint.
            using var copy = TemplateSql.Command(connection, transaction, dialect,
                """
                INSERT dbo.DailyEntryDocumentRule(ScopeKind, OwnerId, DocumentJson, DocumentHash,
                    Direction, IsEnabled, IsDeleted, UpdatedUtc)
                SELECT 1, @Target, DocumentJson, DocumentHash, Direction, IsEnabled, 0, SYSUTCDATETIME()
                FROM dbo.DailyEntryDocumentRule WHERE DailyEntryRuleId = @Rule;
                SELECT CONVERT(bigint, SCOPE_IDENTITY());
                """, ("Target", DbType.Int64, targetAccountId), ("Rule", DbType.Int64, sourceRuleId));
            var targetRuleId = Convert.ToInt64(await copy.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            // Producer kind 5 keys bindings by daily rule id, so each new rule receives the
            // bindings of the rule it was copied from.
            await CopyBindingAsync(connection, transaction, 5, sourceRuleId, targetRuleId, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Delete-then-insert makes the target's bindings of this kind an exact copy of the source's;
    /// if the source has none, the target ends with none.
    /// </summary>
    private async Task CopyBindingAsync(DbConnection connection, DbTransaction transaction, byte producerKind,
        long sourceId, long targetId, CancellationToken cancellationToken)
    {
        using var command = TemplateSql.Command(connection, transaction, dialect,
            """
            DELETE dbo.TemplateDeliveryBinding WHERE ProducerKind = @Kind AND ProducerId = @Target;
            INSERT dbo.TemplateDeliveryBinding(ProducerKind, ProducerId, DocumentType, DeliveryMethod,
                TemplateId, RevisionId, RevisionNumber, TemplateName, OutputType, MappingVersion,
                SchemaJson, ManifestJson, UpdatedUtc)
            SELECT ProducerKind, @Target, DocumentType, DeliveryMethod, TemplateId, RevisionId,
                RevisionNumber, TemplateName, OutputType, MappingVersion, SchemaJson, ManifestJson, SYSUTCDATETIME()
            FROM dbo.TemplateDeliveryBinding WHERE ProducerKind = @Kind AND ProducerId = @Source;
            """, ("Kind", DbType.Byte, producerKind), ("Target", DbType.Int64, targetId),
            ("Source", DbType.Int64, sourceId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
