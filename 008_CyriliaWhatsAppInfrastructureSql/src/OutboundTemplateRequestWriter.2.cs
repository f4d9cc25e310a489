/*
 * Flags an outbound message as a template payload and stores its validated, frozen template as
 * JSON under a fresh random request key. It uses the caller's connection, transaction and SQL
 * dialect, sending the flag update and the insert as one command.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class OutboundTemplateRequestWriter
{
    internal static async Task InsertAsync(DbConnection connection, DbTransaction transaction,
        ISqlCommandDialect dialect, long messageId, PreparedTemplateDelivery template, CancellationToken ct)
    {
        // The frozen result, not the raw template, is what gets serialized into PreparedJson
        // below.
        var frozen = TemplateVariablesInputValidator.ValidateAndFreeze(template);
        using var command = TemplateSql.Command(connection, transaction, dialect, """
UPDATE dbo.OutboundMessage SET PayloadKind=1 WHERE OutboundMessageId=@Id;
INSERT dbo.OutboundTemplateRequest(OutboundMessageId,RequestKey,PreparedJson) VALUES(@Id,@Key,@Json);
""",
            ("Id", DbType.Int64, messageId),
            ("Key", DbType.Guid, Guid.NewGuid()),
            ("Json", DbType.String, JsonSerializer.Serialize(frozen)));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
