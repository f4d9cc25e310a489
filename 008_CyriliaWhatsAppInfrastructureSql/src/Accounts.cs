/*
 * Creates manual resends of outbound messages and pulls account name and number out of stored JSON
 * snapshots. CreateAsync runs in one serializable transaction. Unless the deletion guard's message
 * check on the idempotency key returns true, it walks the resend chain back from the original to
 * find the nearest notification account, refuses when that chain points at deleted candidate
 * accounts, and passes the result to the guard. It then runs the resend procedure, stamps the
 * resolved account on the new row and commits. MessageAccountSnapshotReader prefers template
 * variables and falls back to the business snapshot.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class ManualResendStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IManualResendStore
{
    public async Task<long> CreateAsync(
        long originalMessageId,
        string recipientAddress,
        byte[] idempotencyKey,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation, together with the UPDLOCK/HOLDLOCK hints below, keeps the
        // ancestry rows and checked accounts locked until commit, so the account checks and the
        // insert see the same data.
        await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        long? resolvedAccountId = null;
        // When this check returns true, resolution and the availability guard are skipped,
        // resolvedAccountId stays null, and the later account update does not run.
        if (!await AccountDeletionGuard.MessageExistsAsync(
                connection, transaction, dialect, idempotencyKey, cancellationToken).ConfigureAwait(false))
        {
            // Depth 0 is the original message, and each recursion step follows ResendOfMessageId
            // to the message it resent. Ordering by Depth returns the nearest ancestor whose
            // account comes from the message itself or from its auto-reply request. Example: 30
            // resent 20, which resent 10, and only 10 has account 7, so depth 2 yields 7. A chain
            // deeper than 1000 steps makes SQL Server fail the statement.
            await using var account = TemplateSql.Command(connection, transaction, dialect, """
WITH ancestry AS (
    SELECT m.OutboundMessageId,m.NotificationAccountId,m.AutoReplyRequestId,m.ResendOfMessageId,0 Depth
    FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK) WHERE m.OutboundMessageId=@Id
    UNION ALL
    SELECT m.OutboundMessageId,m.NotificationAccountId,m.AutoReplyRequestId,m.ResendOfMessageId,a.Depth+1
    FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK) JOIN ancestry a ON m.OutboundMessageId=a.ResendOfMessageId
)
SELECT TOP(1) COALESCE(a.NotificationAccountId,r.NotificationAccountId) FROM ancestry a
LEFT JOIN dbo.AutoReplyRequest r ON r.AutoReplyRequestId=a.AutoReplyRequestId
WHERE COALESCE(a.NotificationAccountId,r.NotificationAccountId) IS NOT NULL ORDER BY a.Depth OPTION(MAXRECURSION 1000);
""", ("Id", DbType.Int64, originalMessageId));
            var accountValue = await account.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // No row and a NULL column both leave the account unresolved.
            resolvedAccountId = accountValue is null or DBNull ? null : Convert.ToInt64(accountValue);
            if (resolvedAccountId is null)
            {
                // With no account resolved, this looks for any ancestor's auto-reply request that
                // has a candidate account already marked deleted, and rejects the resend if one is
                // found.
                await using var ambiguous = TemplateSql.Command(connection, transaction, dialect, """
WITH ancestry AS (
    SELECT m.OutboundMessageId,m.NotificationAccountId,m.AutoReplyRequestId,m.ResendOfMessageId,0 Depth
    FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK) WHERE m.OutboundMessageId=@Id
    UNION ALL
    SELECT m.OutboundMessageId,m.NotificationAccountId,m.AutoReplyRequestId,m.ResendOfMessageId,a.Depth+1
    FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK) JOIN ancestry a ON m.OutboundMessageId=a.ResendOfMessageId
)
SELECT TOP(1) 1 FROM ancestry a
JOIN dbo.AutoReplyRequestAccountCandidate candidate ON candidate.AutoReplyRequestId=a.AutoReplyRequestId
JOIN dbo.NotificationAccount account WITH(UPDLOCK,HOLDLOCK) ON account.NotificationAccountId=candidate.NotificationAccountId
WHERE account.DeletedUtc IS NOT NULL OPTION(MAXRECURSION 1000);
""", ("Id", DbType.Int64, originalMessageId));
                if (await ambiguous.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null)
                    throw new AccountDeletedException();
            }
            // The guard receives the resolved id even when it is null.
            await AccountDeletionGuard.RequireAvailableAsync(
                connection, transaction, dialect, resolvedAccountId, cancellationToken).ConfigureAwait(false);
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Each parameter's index must be the same in Marker and AddParameter, and must follow its
        // position in the EXEC text.
        var original = dialect.Marker("OriginalMessageId", 0);
        var recipient = dialect.Marker("RecipientAddress", 1);
        var key = dialect.Marker("IdempotencyKey", 2);
        command.CommandText = $"EXEC dbo.CreateManualResend {original},{recipient},{key};";
        dialect.AddParameter(command, "OriginalMessageId", 0, DbType.Int64, originalMessageId);
        dialect.AddParameter(command, "RecipientAddress", 1, DbType.String, recipientAddress);
        dialect.AddParameter(command, "IdempotencyKey", 2, DbType.Binary, idempotencyKey);
        // The procedure's scalar result is taken as the new message's id and is used both for the
        // update and as the return value.
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        if (resolvedAccountId is not null)
        {
            // The IS NULL condition fills the account only when the new row has none, so a value
            // the procedure set is kept.
            await using var account = TemplateSql.Command(connection, transaction, dialect,
                "UPDATE dbo.OutboundMessage SET NotificationAccountId=@Account WHERE OutboundMessageId=@Message AND NotificationAccountId IS NULL;",
                ("Account", DbType.Int64, resolvedAccountId.Value), ("Message", DbType.Int64, Convert.ToInt64(value)));
            await account.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // An exception before this point leaves the transaction uncommitted when it is disposed.
        transaction.Commit();
        return Convert.ToInt64(value);
    }
}

internal static class MessageAccountSnapshotReader
{
    /// <summary>
    /// Template variables win if either value is present. Otherwise the business snapshot is
    /// searched for a DailyEntry and then a Transfer object, and the first object found decides the
    /// result even if its fields are missing. Blank or malformed JSON gives (null, null).
    /// </summary>
    internal static (string Name, string Number) Read(string? preparedTemplate, string? businessSnapshot)
    {
        var template = ReadTemplate(preparedTemplate);
        if (template.Name is not null || template.Number is not null) return template;
        if (string.IsNullOrWhiteSpace(businessSnapshot)) return (null, null);
        try
        {
            using var document = JsonDocument.Parse(businessSnapshot);
            foreach (var root in new[] { "DailyEntry", "Transfer" })
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(root,
                        out var account) && account.ValueKind == JsonValueKind.Object)
                    return (
                        ReadString(account, "AccountName", 250),
                        ReadString(account, "AccountNumber", 100));
        }
        catch (JsonException) { }
        return (null, null);
    }

    /// <summary>
    /// VariablesJson holds a JSON string that is itself a JSON object, so it is parsed a second
    /// time. A malformed inner document throws JsonException, which is caught here.
    /// </summary>
    private static (string Name, string Number) ReadTemplate(string? preparedTemplate)
    {
        if (string.IsNullOrWhiteSpace(preparedTemplate)) return (null, null);
        try
        {
            using var document = JsonDocument.Parse(preparedTemplate);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("VariablesJson", out var variables) &&
                variables.ValueKind == JsonValueKind.String)
            {
                using var values = JsonDocument.Parse(variables.GetString()!);
                if (values.RootElement.ValueKind == JsonValueKind.Object)
                    return (
                        ReadString(values.RootElement, "account_name", 250),
                        ReadString(values.RootElement, "account_number", 100));
            }
        }
        catch (JsonException) { }
        return (null, null);
    }

    /// <summary>
    /// Returns null for a property that is missing, not a string, blank, or over the limit. For
    /// example, a 251-character account name gives null.
    /// </summary>
    private static string ReadString(JsonElement account, string property, int maximumLength) =>
        account.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() is { } text && !string.IsNullOrWhiteSpace(text) && text.Length <= maximumLength ? text : null)
            : null;
}
