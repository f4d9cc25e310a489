/*
 * Records an incoming provider message at most once per ProviderMessageId. The INSERT runs only
 * when no row with that id exists. UPDLOCK with HOLDLOCK keeps the checked key range locked for
 * the statement, so two concurrent callers cannot both pass the check. @@ROWCOUNT, read right
 * after the INSERT, tells whether this call inserted.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Stores each provider message once, keyed by ProviderMessageId; a repeat returns the stored id
/// with Inserted false.
/// </summary>
public sealed class IncomingMessageStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IIncomingMessageStore
{
    /// <summary>
    /// The final SELECT finds the row whether it is new or already stored, so [0] exists in both
    /// cases. A repeat reports the stored id with Inserted false.
    /// </summary>
    public async Task<IncomingPersistResult> PersistAsync(IncomingMessageEnvelope message, CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, """
INSERT dbo.IncomingMessage(ProviderMessageId, ProviderEventId, ProviderConversationId, ConversationType, SenderAddress,
    SenderNormalizedPhone, GroupMemberAddress, GroupMemberNormalizedPhone, ReceiverDeviceAddress, MessageText,
    ReplyToProviderMessageId, ReceivedUtc)
SELECT @MessageId, @EventId, @Conversation, @Type, @Sender, @SenderPhone, @Member, @MemberPhone, @Receiver, @Text, @ReplyTo, @Received
WHERE NOT EXISTS (SELECT 1 FROM dbo.IncomingMessage WITH (UPDLOCK, HOLDLOCK) WHERE ProviderMessageId = @MessageId);
DECLARE @Inserted bit = CASE WHEN @@ROWCOUNT = 1 THEN 1 ELSE 0 END;
SELECT IncomingMessageId, @Inserted Inserted FROM dbo.IncomingMessage WHERE ProviderMessageId = @MessageId;
""", r => new IncomingPersistResult(r.Long("IncomingMessageId")!.Value, r.Bool("Inserted")), cancellationToken,
            ("MessageId", DbType.String, message.ProviderMessageId), ("EventId", DbType.String, message.ProviderEventId),
            ("Conversation", DbType.String, message.ProviderConversationId), ("Type", DbType.Byte, (byte)message.ConversationType),
            ("Sender", DbType.String, message.SenderAddress), ("SenderPhone", DbType.String, message.SenderNormalizedPhone),
            ("Member", DbType.String, message.GroupMemberAddress), ("MemberPhone", DbType.String, message.GroupMemberNormalizedPhone),
            ("Receiver", DbType.String, message.ReceiverDeviceAddress), ("Text", DbType.String, message.MessageText),
            ("ReplyTo", DbType.String, message.ReplyToProviderMessageId), ("Received", DbType.DateTime2, message.ReceivedUtc)).ConfigureAwait(false))[0];
}
