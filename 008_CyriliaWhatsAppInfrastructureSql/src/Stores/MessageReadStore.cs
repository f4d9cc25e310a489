/*
 * Reads outbound messages for operator screens. Columns joins each message to its current account,
 * template version, business snapshot, template request and attention rows. It adds correlated
 * subqueries for the newest resend and the last delivery error. ReadPageAsync wraps Columns as a
 * derived table for paging, and DetailsSql filters it to one id. Both readers take the displayed
 * account from MessageAccountSnapshotReader, using the prepared template JSON and the snapshot
 * payload, and fall back to the current account columns.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Operator list and details of outbound messages, newest first. The account shown is the one the
/// message was prepared for (template variables or business snapshot), else the current account.
/// </summary>
public sealed class MessageReadStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IMessageReadStore
{
    /// <summary>
    /// Every join is LEFT, so a message lacking an account, template, event, request or attention
    /// row still appears with NULLs. ReplacementMessageId is the highest id of any message resent
    /// from this one. LastErrorCode comes from the attempt with the highest AttemptNo, with ties
    /// broken by DeliveryAttemptId. ReviewVersion is 0 when no review row exists.
    /// </summary>
    private const string Columns = """
SELECT m.OutboundMessageId, m.RecipientAddress, m.RoutingOperationCode, m.State, m.StateChangedUtc, m.CreatedUtc, m.SentUtc,
    m.AttemptCount, m.ResendOfMessageId, m.CancelReason, m.MessageText, m.PayloadKind, m.MessageTemplateVersionId,
    m.ResolvedWhatsAppDeviceId, m.ResolvedSenderDeviceAddress, v.VersionNo TemplateVersionNo, mt.TemplateCode,
    a.AccountName CurrentAccountName, a.AccountNumber CurrentAccountNumber, s.PayloadText SnapshotPayload,
    t.OutboundMessageId TemplateMessageId, t.PreparedJson, t.FrozenSessionId, t.RequestId, t.PreparationStatus,
    t.SubmitStartedUtc, t.AcceptedUtc, t.LastCheckedUtc, t.LastHttpStatus, t.SafeErrorCode,
    att.IsReviewed AttentionReviewed, ISNULL(rv.VersionNo, 0) ReviewVersion, rv.ReviewedUtc, rv.ReviewedBy, rv.Note,
    (SELECT MAX(x.OutboundMessageId) FROM dbo.OutboundMessage x WHERE x.ResendOfMessageId = m.OutboundMessageId) ReplacementMessageId,
    (SELECT TOP (1) d.ErrorCode FROM dbo.DeliveryAttempt d WHERE d.OutboundMessageId = m.OutboundMessageId
        ORDER BY d.AttemptNo DESC, d.DeliveryAttemptId DESC) LastErrorCode
FROM dbo.OutboundMessage m
LEFT JOIN dbo.NotificationAccount a ON a.NotificationAccountId = m.NotificationAccountId
LEFT JOIN dbo.MessageTemplateVersion v ON v.MessageTemplateVersionId = m.MessageTemplateVersionId
LEFT JOIN dbo.MessageTemplate mt ON mt.MessageTemplateId = v.MessageTemplateId
LEFT JOIN dbo.BusinessEvent e ON e.BusinessEventId = m.BusinessEventId
LEFT JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId = e.BusinessDocumentSnapshotId
LEFT JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId = m.OutboundMessageId
LEFT JOIN dbo.OutboundMessageAttention att ON att.OutboundMessageId = m.OutboundMessageId
LEFT JOIN dbo.OutboundMessageAttentionReview rv ON rv.OutboundMessageId = m.OutboundMessageId
""";

    /// <summary>
    /// The newline keeps the appended WHERE apart from the last JOIN line.
    /// </summary>
    internal const string DetailsSql = Columns + "\nWHERE m.OutboundMessageId = @Id;";

    /// <summary>
    /// Filters sit inside the derived table "page", where aliases such as a and att are visible.
    /// Outside it only output names exist, hence ORDER BY OutboundMessageId. The account filter
    /// searches the current account only, not the snapshot account. Attention filter 0 keeps
    /// everything, 1 keeps unreviewed and 2 keeps reviewed; messages without an attention row match
    /// only 0.
    /// </summary>
    public async Task<IReadOnlyList<MessageListItem>> ReadPageAsync(MessagePageRequest request, CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, $"""
SELECT TOP (@Take) * FROM ({Columns}
WHERE (@Before IS NULL OR m.OutboundMessageId < @Before)
    AND (@State IS NULL OR m.State = @State)
    AND (@Recipient IS NULL OR CHARINDEX(@Recipient, m.RecipientAddress) > 0)
    AND (@Operation IS NULL OR CHARINDEX(@Operation, m.RoutingOperationCode) > 0)
    AND (@Account IS NULL OR CHARINDEX(@Account, a.AccountName) > 0 OR CHARINDEX(@Account, a.AccountNumber) > 0)
    AND (@From IS NULL OR m.CreatedUtc >= @From)
    AND (@To IS NULL OR m.CreatedUtc < @To)
    AND (@Attention = 0 OR (@Attention = 1 AND att.IsReviewed = 0) OR (@Attention = 2 AND att.IsReviewed = 1))
) page ORDER BY OutboundMessageId DESC;
""", r =>
        {
            // A name or number found in the prepared JSON or the snapshot wins over the current
            // account.
            var (name, number) = MessageAccountSnapshotReader.Read(r.Str("PreparedJson"), r.Str("SnapshotPayload"));
            // Unlike the details view, a list item keeps a null account name when neither source
            // has one.
            return new MessageListItem(r.Long("OutboundMessageId")!.Value, name ?? r.Str("CurrentAccountName"), r.Str("RecipientAddress")!,
                r.Str("RoutingOperationCode"), (OutboundMessageState)r.Byte("State")!.Value, r.Utc("CreatedUtc")!.Value,
                r.Int("AttemptCount")!.Value, r.Long("ResendOfMessageId"), r.Str("LastErrorCode"), r.Str("CancelReason"),
                ReadProgress(r), ReadAttention(r))
            {
                AccountNumber = number ?? r.Str("CurrentAccountNumber"),
                SessionSnapshot = MessageIdentitySnapshotReader.ReadSession(r),
                TemplateSnapshot = MessageIdentitySnapshotReader.ReadTemplate(r)
            };
        }, cancellationToken,
            ("Take", DbType.Int32, request.PageSize),
            ("Before", DbType.Int64, request.BeforeMessageId),
            ("State", DbType.Byte, (byte?)request.State),
            ("Recipient", DbType.String, Blank(request.RecipientContains)),
            ("Operation", DbType.String, Blank(request.OperationContains)),
            ("Account", DbType.String, Blank(request.AccountContains)),
            ("From", DbType.DateTime2, request.CreatedFromUtc),
            ("To", DbType.DateTime2, request.CreatedToUtcExclusive),
            ("Attention", DbType.Byte, (byte)request.AttentionFilter)).ConfigureAwait(false);

    public async Task<MessageDetails> ReadDetailsAsync(long outboundMessageId, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Attempts are read first, in attempt order, on the same connection, then passed into the
        // details record.
        var attempts = await StoreSql.ListAsync(connection, null, dialect, """
SELECT DeliveryAttemptId, AttemptNo, StartedUtc, CompletedUtc, ResultClass, ProviderReferenceId, ErrorCode, ErrorText, DurationMs
FROM dbo.DeliveryAttempt WHERE OutboundMessageId = @Id ORDER BY AttemptNo, DeliveryAttemptId;
""", r => new DeliveryAttemptItem(r.Long("DeliveryAttemptId")!.Value, r.Int("AttemptNo")!.Value, r.Utc("StartedUtc")!.Value,
            r.Utc("CompletedUtc"), (ProviderResultClass?)r.Byte("ResultClass"), r.Str("ProviderReferenceId"), r.Str("ErrorCode"),
            r.Str("ErrorText"), r.Int("DurationMs")), cancellationToken, ("Id", DbType.Int64, outboundMessageId)).ConfigureAwait(false);
        var details = await StoreSql.ListAsync(connection, null, dialect, DetailsSql, r =>
        {
            var (name, number) = MessageAccountSnapshotReader.Read(r.Str("PreparedJson"), r.Str("SnapshotPayload"));
            // Missing account name, number and operation code become empty strings here, while
            // CurrentAccountName and CurrentAccountNumber keep the raw values.
            return new MessageDetails(r.Long("OutboundMessageId")!.Value, name ?? r.Str("CurrentAccountName") ?? "",
                number ?? r.Str("CurrentAccountNumber") ?? "", r.Str("RecipientAddress")!, r.Str("RoutingOperationCode") ?? "",
                (OutboundMessageState)r.Byte("State")!.Value, r.Utc("CreatedUtc")!.Value, r.Utc("SentUtc"), r.Str("MessageText"),
                r.Str("SnapshotPayload"), r.Long("ResendOfMessageId"), r.Int("TemplateVersionNo"), attempts, r.Str("CancelReason"),
                ReadProgress(r), ReadAttention(r))
            {
                CurrentAccountName = r.Str("CurrentAccountName"),
                CurrentAccountNumber = r.Str("CurrentAccountNumber"),
                SessionSnapshot = MessageIdentitySnapshotReader.ReadSession(r)!,
                TemplateSnapshot = MessageIdentitySnapshotReader.ReadTemplate(r)!
            };
        }, cancellationToken, ("Id", DbType.Int64, outboundMessageId)).ConfigureAwait(false);
        // An unknown id throws KeyNotFoundException; the attempt list read before it is discarded.
        return details.Count == 0 ? throw new KeyNotFoundException($"Outbound message {outboundMessageId} was not found.") : details[0];
    }

    /// <summary>
    /// Same trimming as the incoming list: blank or null text becomes null, which disables the
    /// filter.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// A null TemplateMessageId means no OutboundTemplateRequest row joined, so the message has no
    /// template progress.
    /// </summary>
    private static TemplateMessageProgress? ReadProgress(DbDataReader r) => r["TemplateMessageId"] is DBNull ? null
        : new(r.Guid("RequestId"), r.Str("PreparationStatus"), r.Utc("SubmitStartedUtc"), r.Utc("AcceptedUtc"),
            r.Utc("LastCheckedUtc"), r.Int("LastHttpStatus"), r.Str("SafeErrorCode"));

    /// <summary>Only failed, dead-letter and needs-attention messages carry attention; review details
    /// belong to the current episode only.</summary>
    private static MessageAttentionSnapshot? ReadAttention(DbDataReader r)
    {
        // A null AttentionReviewed means no attention row joined.
        if (r["AttentionReviewed"] is DBNull) return null;
        var reviewed = r.Bool("AttentionReviewed");
        // Reviewer, time and note are passed only when reviewed, so an unreviewed episode shows
        // none of them. The version and the replacement id are passed either way.
        return new(reviewed, r.Utc("StateChangedUtc")!.Value, r.Int("AttemptCount")!.Value, r.Long("ReviewVersion")!.Value,
            reviewed ? r.Utc("ReviewedUtc") : null, reviewed ? r.Str("ReviewedBy") : null, reviewed ? r.Str("Note") : null,
            r.Long("ReplacementMessageId"));
    }
}
