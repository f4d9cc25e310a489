-- Queues a copy of a message to a recipient; a repeated idempotency key returns the first copy.
CREATE PROCEDURE dbo.CreateManualResend
    @OriginalMessageId bigint,
    @RecipientAddress nvarchar(200),
    @IdempotencyKey varbinary(32)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Id bigint;
    SELECT @Id = OutboundMessageId FROM dbo.OutboundMessage WITH (UPDLOCK, HOLDLOCK)
    WHERE OutgoingIdempotencyKey = @IdempotencyKey;
    IF @Id IS NOT NULL BEGIN SELECT @Id; RETURN; END;
    IF NOT EXISTS (SELECT 1 FROM dbo.OutboundMessage WHERE OutboundMessageId = @OriginalMessageId)
        THROW 50001, N'Original message was not found.', 1;

    INSERT dbo.OutboundMessage(BusinessEventId, NotificationAccountId, MessageTemplateVersionId, AutoReplyRequestId,
        ResendOfMessageId, SourceKind, PayloadKind, RecipientType, RecipientAddress, MessageText,
        ReplyToProviderMessageId, PreferredSenderDeviceAddress, RoutingOperationCode, RoutingBranchReference,
        State, OutgoingIdempotencyKey, AvailableUtc, AttemptCount, CreatedUtc)
    SELECT BusinessEventId, NotificationAccountId, MessageTemplateVersionId, AutoReplyRequestId,
        OutboundMessageId, SourceKind, PayloadKind, RecipientType, @RecipientAddress, MessageText,
        ReplyToProviderMessageId, PreferredSenderDeviceAddress, RoutingOperationCode, RoutingBranchReference,
        0, @IdempotencyKey, SYSUTCDATETIME(), 0, SYSUTCDATETIME()
    FROM dbo.OutboundMessage WHERE OutboundMessageId = @OriginalMessageId;
    SET @Id = CAST(SCOPE_IDENTITY() AS bigint);

    INSERT dbo.OutboundAttachment(OutboundMessageId, DocumentTemplateVersionId, FileName, ContentType, RenderFormat,
        RenderedBytes, ContentHash, DeliveryKind, MetadataText, CreatedUtc)
    SELECT @Id, DocumentTemplateVersionId, FileName, ContentType, RenderFormat,
        RenderedBytes, ContentHash, DeliveryKind, MetadataText, SYSUTCDATETIME()
    FROM dbo.OutboundAttachment WHERE OutboundMessageId = @OriginalMessageId;

    INSERT dbo.OutboundTemplateRequest(OutboundMessageId, RequestKey, PreparedJson)
    SELECT @Id, NEWID(), PreparedJson
    FROM dbo.OutboundTemplateRequest WHERE OutboundMessageId = @OriginalMessageId;

    SELECT @Id;
END;
