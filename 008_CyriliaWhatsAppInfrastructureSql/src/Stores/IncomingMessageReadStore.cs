/*
 * Serves the operator's paged list and detail view of incoming messages. ReadPageAsync uses keyset
 * paging: the caller passes the smallest id of the previous page as BeforeMessageId. Each optional
 * filter is switched off by binding NULL, which Blank produces for empty or whitespace text.
 * ReadDetailsAsync returns every column of one row.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Operator list and details of dbo.IncomingMessage, newest first.
/// </summary>
public sealed class IncomingMessageReadStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IIncomingMessageReadStore
{
    /// <summary>
    /// The text filters are containment tests through CHARINDEX; a row whose column is NULL fails
    /// an active filter. The received range is half-open, from inclusive and to exclusive. For
    /// example, Before = 500 with PageSize 20 returns up to 20 rows with ids below 500, highest
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<IncomingMessageListItem>> ReadPageAsync(IncomingMessagePageRequest request, CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT TOP (@Take) IncomingMessageId, ProviderMessageId, ProviderEventId, ProviderConversationId, ConversationType, SenderAddress,
    ReceiverDeviceAddress, State, ReceivedUtc, AttemptCount, LastError, CompletedUtc
FROM dbo.IncomingMessage
WHERE (@Before IS NULL OR IncomingMessageId < @Before)
    AND (@State IS NULL OR State = @State)
    AND (@Sender IS NULL OR CHARINDEX(@Sender, SenderAddress) > 0)
    AND (@Conversation IS NULL OR CHARINDEX(@Conversation, ProviderConversationId) > 0)
    AND (@Event IS NULL OR CHARINDEX(@Event, ProviderEventId) > 0)
    AND (@From IS NULL OR ReceivedUtc >= @From)
    AND (@To IS NULL OR ReceivedUtc < @To)
ORDER BY IncomingMessageId DESC;
""", r => new IncomingMessageListItem(r.Long("IncomingMessageId")!.Value, r.Str("ProviderMessageId")!, r.Str("ProviderEventId"),
            r.Str("ProviderConversationId")!, (IncomingConversationType)r.Byte("ConversationType")!.Value, r.Str("SenderAddress")!,
            r.Str("ReceiverDeviceAddress")!, (IncomingMessageState)r.Byte("State")!.Value, r.Utc("ReceivedUtc")!.Value,
            r.Int("AttemptCount")!.Value, r.Str("LastError"), r.Utc("CompletedUtc")), cancellationToken,
            ("Take", DbType.Int32, request.PageSize),
            ("Before", DbType.Int64, request.BeforeMessageId),
            ("State", DbType.Byte, (byte?)request.State),
            ("Sender", DbType.String, Blank(request.SenderContains)),
            ("Conversation", DbType.String, Blank(request.ConversationContains)),
            ("Event", DbType.String, Blank(request.EventIdContains)),
            ("From", DbType.DateTime2, request.ReceivedFromUtc),
            ("To", DbType.DateTime2, request.ReceivedToUtcExclusive)).ConfigureAwait(false);

    public async Task<IncomingMessageDetails> ReadDetailsAsync(long incomingMessageId, CancellationToken cancellationToken)
    {
        // Missing ProviderEventId, SenderNormalizedPhone and MessageText become empty strings. The
        // other optional columns stay null.
        var rows = await StoreSql.ListAsync(connectionFactory, dialect, "SELECT * FROM dbo.IncomingMessage WHERE IncomingMessageId = @Id;",
            r => new IncomingMessageDetails(r.Long("IncomingMessageId")!.Value, r.Str("ProviderMessageId")!, r.Str("ProviderEventId") ?? "",
                r.Str("ProviderConversationId")!, (IncomingConversationType)r.Byte("ConversationType")!.Value, r.Str("SenderAddress")!,
                r.Str("SenderNormalizedPhone") ?? "", r.Str("GroupMemberAddress"), r.Str("GroupMemberNormalizedPhone"),
                r.Str("ReceiverDeviceAddress")!, r.Str("MessageText") ?? "", r.Str("ReplyToProviderMessageId"), r.Utc("ReceivedUtc")!.Value,
                (IncomingMessageState)r.Byte("State")!.Value, r.Utc("AvailableUtc")!.Value, r.Int("AttemptCount")!.Value, r.Str("LastError"),
                r.Utc("CompletedUtc"), r.Utc("CreatedUtc")!.Value), cancellationToken, ("Id", DbType.Int64, incomingMessageId)).ConfigureAwait(false);
        // An unknown id throws KeyNotFoundException rather than returning null.
        return rows.Count == 0 ? throw new KeyNotFoundException($"Incoming message {incomingMessageId} was not found.") : rows[0];
    }

    /// <summary>
    /// Trims the filter text, so "  abc " becomes "abc". Blank or null text maps to null, which
    /// disables the filter.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
