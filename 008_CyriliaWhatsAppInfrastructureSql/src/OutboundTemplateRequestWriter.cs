/*
 * Marks an existing outbound message row as a template message by setting its PayloadKind to 1,
 * and stores the validated template as JSON, both inside the caller's transaction.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class OutboundTemplateRequestWriter
{
    internal static async Task InsertAsync(DbConnection connection,
        DbTransaction transaction, ISqlCommandDialect dialect, long messageId,
        PreparedTemplateDelivery template, CancellationToken ct)
    {
        // Validation runs before any SQL is built, so invalid input throws without touching the
        // database; only the validated result is serialized.
        PreparedTemplateDelivery clean =
            TemplateVariablesInputValidator.ValidateAndFreeze(template);
        // Both statements share one command and the caller's transaction, so they commit or roll
        // back together; each call also stores a new random RequestKey.
        await using DbCommand command = TemplateSql.Command(connection,
            transaction, dialect,
            """
            UPDATE dbo.OutboundMessage SET PayloadKind=1 WHERE OutboundMessageId=@Id;
            INSERT dbo.OutboundTemplateRequest(OutboundMessageId,RequestKey,PreparedJson) VALUES(@Id,@Key,@Json);
            """,
            ("Id", DbType.Int64, messageId), ("Key", DbType.Guid, Guid.NewGuid()),
            ("Json", DbType.String, JsonSerializer.Serialize(clean)));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
