/*
 * Supplies a SQL filter fragment, meant to be embedded in queries, that skips producers tied to
 * deleted operation settings or accounts.
 */
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class ActiveTemplateProducer
{
    /// <summary>
    /// Needs the outer query to alias producers as p. Kind 5 rules resolve their account from
    /// OwnerId for scope 1, or through the group link for scope 2. Any other kind passes both
    /// checks.
    /// </summary>
    internal const string Predicate = """
        NOT EXISTS (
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
            WHERE p.ProducerKind = 5 AND documentRule.DailyEntryRuleId = p.ProducerId AND operation.DeletedUtc IS NOT NULL)
        """;
}
