-- Product database tables, schema 31.
CREATE TABLE dbo.ProductSchemaVersion (
    VersionNo int NOT NULL PRIMARY KEY,
    AppliedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.ProductSetting (
    SettingKey nvarchar(200) NOT NULL PRIMARY KEY,
    SettingValue nvarchar(max) NULL,
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.CompanyProfile (
    CompanyProfileId bigint IDENTITY PRIMARY KEY,
    DefaultCountryCode nvarchar(10) NULL
);

CREATE TABLE dbo.NotificationAccount (
    NotificationAccountId bigint IDENTITY PRIMARY KEY,
    SourceIdentity nvarchar(200) NOT NULL,
    SourceSchema nvarchar(200) NOT NULL,
    SourceAccountKey nvarchar(200) NOT NULL,
    ExchangeAccountId nvarchar(100) NULL,
    AccountNumber nvarchar(100) NULL,
    AccountName nvarchar(250) NULL,
    IsEnabled bit NOT NULL DEFAULT 0,
    AutoReplyEnabled bit NOT NULL DEFAULT 0,
    BindingRevision bigint NOT NULL DEFAULT 0,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    DeletedUtc datetime2(3) NULL,
    DeletedBy nvarchar(250) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.AccountBindingHistory (
    AccountId bigint NOT NULL,
    BindingRevision bigint NOT NULL,
    SourceIdentity nvarchar(200) NULL,
    SourceSchema nvarchar(200) NULL,
    SourceAccountKey nvarchar(200) NULL,
    ExchangeAccountId nvarchar(100) NULL,
    AccountNumber nvarchar(100) NULL,
    AccountName nvarchar(250) NULL,
    IsSourceVerified bit NOT NULL,
    ChangeReason nvarchar(100) NULL,
    OperatorName nvarchar(250) NULL,
    PRIMARY KEY (AccountId, BindingRevision)
);

CREATE TABLE dbo.AccountPhone (
    AccountPhoneId bigint IDENTITY PRIMARY KEY,
    NotificationAccountId bigint NOT NULL,
    OriginalPhone nvarchar(50) NULL,
    NormalizedPhone nvarchar(50) NOT NULL,
    IsPrimary bit NOT NULL DEFAULT 0,
    IsEnabled bit NOT NULL DEFAULT 1,
    IsSelected bit NOT NULL DEFAULT 0,
    RowVer rowversion,
    UNIQUE (NotificationAccountId, NormalizedPhone)
);

CREATE TABLE dbo.AccountOperationSetting (
    AccountOperationSettingId bigint IDENTITY PRIMARY KEY,
    NotificationAccountId bigint NOT NULL,
    OperationCode nvarchar(100) NOT NULL,
    IsEnabled bit NOT NULL DEFAULT 0,
    ShowBalance bit NOT NULL DEFAULT 0,
    PhoneSelectionMode tinyint NOT NULL DEFAULT 0,
    AllDocumentsEnabled bit NOT NULL DEFAULT 1,
    DestinationPolicy tinyint NOT NULL DEFAULT 0,
    ContentMode tinyint NOT NULL DEFAULT 0,
    RenderFormat tinyint NULL,
    OperationRevision bigint NOT NULL DEFAULT 0,
    DailyEntryStartDetailId bigint NULL,
    DailyEntryActivatedUtc datetime2(3) NULL,
    DailyEntryEligibilityRevision bigint NOT NULL DEFAULT 0,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    DeletedUtc datetime2(3) NULL,
    DeletedBy nvarchar(250) NULL,
    RowVer rowversion,
    UNIQUE (NotificationAccountId, OperationCode)
);

CREATE TABLE dbo.AccountDocumentSetting (
    AccountDocumentSettingId bigint IDENTITY PRIMARY KEY,
    NotificationAccountId bigint NOT NULL,
    OperationCode nvarchar(100) NOT NULL,
    SourceDocumentId bigint NULL,
    SourceDocumentName nvarchar(250) NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.AccountPrivateDeliveryException (
    AccountPrivateDeliveryExceptionId bigint IDENTITY PRIMARY KEY,
    NotificationAccountId bigint NOT NULL
);

CREATE TABLE dbo.AccountOperationActivation (
    OperationId bigint NOT NULL,
    OperationRevision bigint NOT NULL,
    BindingRevision bigint NOT NULL,
    AccountId bigint NOT NULL,
    SourceVariant nvarchar(100) NULL,
    Number1 bigint NULL,
    Number2 bigint NULL,
    PRIMARY KEY (OperationId, OperationRevision, BindingRevision)
);

CREATE TABLE dbo.AccountWorkBinding (
    WorkKind tinyint NOT NULL,
    WorkId bigint NOT NULL,
    AccountSlotId tinyint NOT NULL,
    AccountId bigint NOT NULL,
    OperationId bigint NULL,
    BindingRevision bigint NOT NULL,
    SourceIdentity nvarchar(200) NULL,
    SourceSchema nvarchar(200) NULL,
    SourceAccountKey nvarchar(200) NULL,
    OperationRevision bigint NULL,
    PRIMARY KEY (WorkKind, WorkId, AccountSlotId)
);

CREATE TABLE dbo.AccountLifecycleChange (
    AccountLifecycleChangeId bigint IDENTITY PRIMARY KEY,
    TargetAccountId bigint NOT NULL,
    ChangeKind tinyint NOT NULL,
    State tinyint NOT NULL,
    CompletedUtc datetime2(3) NULL,
    ResultMetadata nvarchar(max) NULL
);

CREATE TABLE dbo.AccountCollection (
    AccountCollectionId bigint IDENTITY PRIMARY KEY,
    CollectionCode nvarchar(100) NOT NULL,
    DisplayName nvarchar(250) NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    LegacyId bigint NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL
);

CREATE TABLE dbo.AccountCollectionItem (
    AccountCollectionItemId bigint IDENTITY PRIMARY KEY,
    AccountCollectionId bigint NOT NULL,
    NotificationAccountId bigint NOT NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.WhatsAppGroup (
    WhatsAppGroupId bigint IDENTITY PRIMARY KEY,
    ProviderGroupId nvarchar(200) NOT NULL,
    GroupName nvarchar(250) NULL,
    IsEnabled bit NOT NULL DEFAULT 0,
    AutoReplyPolicy tinyint NOT NULL DEFAULT 0,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    RowVer rowversion
);

CREATE TABLE dbo.AccountGroupLink (
    AccountGroupLinkId bigint IDENTITY PRIMARY KEY,
    NotificationAccountId bigint NOT NULL,
    WhatsAppGroupId bigint NOT NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    RowVer rowversion,
    UNIQUE (NotificationAccountId, WhatsAppGroupId)
);

CREATE TABLE dbo.AccountGroupDeliverySetting (
    AccountGroupDeliverySettingId bigint IDENTITY PRIMARY KEY,
    AccountGroupLinkId bigint NOT NULL,
    OperationCode nvarchar(100) NOT NULL,
    DocumentType tinyint NOT NULL,
    ContentMode tinyint NOT NULL DEFAULT 0,
    IsEnabled bit NOT NULL DEFAULT 1
);

CREATE TABLE dbo.GroupAutoReplyMember (
    GroupAutoReplyMemberId bigint IDENTITY PRIMARY KEY,
    WhatsAppGroupId bigint NOT NULL,
    OriginalPhone nvarchar(50) NULL,
    NormalizedPhone nvarchar(50) NOT NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.MessageTemplate (
    MessageTemplateId bigint IDENTITY PRIMARY KEY,
    TemplateCode nvarchar(100) NOT NULL,
    DisplayName nvarchar(250) NULL,
    IsActive bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.MessageTemplateVersion (
    MessageTemplateVersionId bigint IDENTITY PRIMARY KEY,
    MessageTemplateId bigint NOT NULL,
    VersionNo int NOT NULL,
    TemplateText nvarchar(max) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.TemplateAssignment (
    TemplateAssignmentId bigint IDENTITY PRIMARY KEY,
    OperationCode nvarchar(100) NOT NULL,
    NotificationAccountId bigint NULL,
    WhatsAppGroupId bigint NULL,
    MessageTemplateVersionId bigint NOT NULL,
    Priority int NOT NULL DEFAULT 0,
    IsEnabled bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.DocumentTemplate (
    DocumentTemplateId bigint IDENTITY PRIMARY KEY,
    TemplateCode nvarchar(120) NOT NULL,
    DisplayName nvarchar(250) NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.DocumentTemplateVersion (
    DocumentTemplateVersionId bigint IDENTITY PRIMARY KEY,
    DocumentTemplateId bigint NOT NULL,
    VersionNo int NOT NULL,
    DefinitionText nvarchar(max) NOT NULL,
    DefinitionHash varbinary(32) NULL,
    PackageVersion int NOT NULL DEFAULT 1,
    IsActive bit NOT NULL DEFAULT 0,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    CreatedBy nvarchar(250) NULL,
    ChangeNotes nvarchar(max) NULL
);

CREATE TABLE dbo.DocumentTemplateAssignment (
    DocumentTemplateAssignmentId bigint IDENTITY PRIMARY KEY,
    ReportCode nvarchar(120) NOT NULL,
    DocumentTemplateVersionId bigint NOT NULL,
    UpdatedBy nvarchar(250) NULL,
    UpdatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.TemplateDeliveryBinding (
    ProducerKind tinyint NOT NULL,
    ProducerId bigint NOT NULL,
    DocumentType tinyint NOT NULL,
    DeliveryMethod tinyint NOT NULL DEFAULT 0,
    TemplateId uniqueidentifier NULL,
    RevisionId uniqueidentifier NULL,
    RevisionNumber int NULL,
    TemplateName nvarchar(128) NULL,
    OutputType tinyint NULL,
    MappingVersion nvarchar(50) NULL,
    SchemaJson nvarchar(max) NULL,
    ManifestJson nvarchar(max) NULL,
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion,
    PRIMARY KEY (ProducerKind, ProducerId, DocumentType)
);

CREATE TABLE dbo.DailyEntryDocumentRule (
    DailyEntryRuleId bigint IDENTITY PRIMARY KEY,
    ScopeKind tinyint NOT NULL,
    OwnerId bigint NOT NULL,
    DocumentJson nvarchar(max) NULL,
    DocumentHash varbinary(32) NULL,
    Direction tinyint NOT NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    IsDeleted bit NOT NULL DEFAULT 0,
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.ScheduledJob (
    ScheduledJobId bigint IDENTITY PRIMARY KEY,
    DisplayName nvarchar(250) NULL,
    TaskKind tinyint NOT NULL,
    RecurrenceKind tinyint NOT NULL,
    LocalTime time(0) NOT NULL,
    TimeZoneId nvarchar(100) NULL,
    TargetKind tinyint NOT NULL,
    TargetReference nvarchar(200) NULL,
    DestinationKind tinyint NOT NULL,
    Caption nvarchar(1000) NULL,
    MisfirePolicy tinyint NOT NULL,
    MisfireWindowSeconds int NOT NULL,
    NextRunUtc datetime2(3) NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    LastRunUtc datetime2(3) NULL,
    LastOutcome nvarchar(200) NULL,
    LegacyId bigint NULL,
    CreatedBy nvarchar(250) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.ScheduledJobExecution (
    ScheduledJobExecutionId bigint IDENTITY PRIMARY KEY,
    ScheduledJobId bigint NOT NULL,
    DueUtc datetime2(3) NOT NULL,
    BusinessDate date NOT NULL,
    State tinyint NOT NULL,
    AvailableUtc datetime2(3) NOT NULL,
    AttemptCount int NOT NULL DEFAULT 0,
    OutboundCount int NOT NULL DEFAULT 0,
    LeaseOwner nvarchar(200) NULL,
    LeaseToken uniqueidentifier NULL,
    LeaseExpiresUtc datetime2(3) NULL,
    StartedUtc datetime2(3) NULL,
    CompletedUtc datetime2(3) NULL,
    ErrorCode nvarchar(100) NULL,
    ErrorText nvarchar(1000) NULL,
    SkippedReason nvarchar(100) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    RowVer rowversion
);

CREATE TABLE dbo.SchedulerAccountCollection (
    SchedulerAccountCollectionId bigint IDENTITY PRIMARY KEY,
    DisplayName nvarchar(250) NOT NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.SchedulerAccountCollectionMember (
    SchedulerAccountCollectionMemberId bigint IDENTITY PRIMARY KEY,
    SchedulerAccountCollectionId bigint NOT NULL,
    NotificationAccountId bigint NOT NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.BusinessDocumentSnapshot (
    BusinessDocumentSnapshotId bigint IDENTITY PRIMARY KEY,
    SnapshotVersion int NOT NULL,
    PayloadText nvarchar(max) NOT NULL,
    PayloadHash varbinary(32) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.BusinessEvent (
    BusinessEventId bigint IDENTITY PRIMARY KEY,
    EventType nvarchar(100) NOT NULL,
    SourceCode nvarchar(100) NULL,
    SourcePrimaryId nvarchar(200) NULL,
    BusinessEventKey varbinary(32) NOT NULL UNIQUE,
    BusinessDocumentSnapshotId bigint NULL,
    State tinyint NOT NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.DailyEntryGenerationWork (
    BusinessEventId bigint NOT NULL PRIMARY KEY,
    PlanId bigint NULL,
    LeaseToken uniqueidentifier NULL,
    LeaseExpiresUtc datetime2(3) NULL,
    NextAttemptUtc datetime2(3) NULL,
    BlockedReason nvarchar(200) NULL,
    UpdatedUtc datetime2(3) NULL
);

CREATE TABLE dbo.DailyEntryObservationScope (
    ScopeKey nvarchar(200) NOT NULL PRIMARY KEY,
    CoverageStart datetime2(3) NOT NULL,
    InitialCeiling bigint NOT NULL,
    FastCursor bigint NOT NULL,
    ReviewCursor bigint NOT NULL,
    ReviewCeiling bigint NOT NULL,
    Revision bigint NOT NULL,
    LastCompletedUtc datetime2(3) NULL
);

CREATE TABLE dbo.DailyEntryObservation (
    ScopeKey nvarchar(200) NOT NULL,
    DetailId bigint NOT NULL,
    EntryId bigint NULL,
    Fingerprint varbinary(32) NOT NULL,
    IsPosted bit NOT NULL,
    WasEligible bit NOT NULL,
    BusinessEventId bigint NULL,
    ReviewReason nvarchar(200) NULL,
    LastObservedUtc datetime2(3) NOT NULL,
    PRIMARY KEY (ScopeKey, DetailId)
);

CREATE TABLE dbo.DailyEntrySourceChange (
    DailyEntrySourceChangeId bigint IDENTITY PRIMARY KEY,
    ScopeKey nvarchar(200) NOT NULL,
    DetailId bigint NOT NULL,
    PreviousFingerprint varbinary(32) NULL,
    CurrentFingerprint varbinary(32) NULL,
    Reason nvarchar(200) NULL,
    ObservedUtc datetime2(3) NOT NULL
);

CREATE TABLE dbo.DailyEntryCoveragePolicy (
    ScopeKey nvarchar(200) NOT NULL,
    NotificationAccountId bigint NOT NULL,
    PolicyFingerprint varbinary(32) NOT NULL,
    StartDetailId bigint NOT NULL,
    PRIMARY KEY (ScopeKey, NotificationAccountId)
);

CREATE TABLE dbo.SourceCursor (
    SourceCode nvarchar(100) NOT NULL PRIMARY KEY,
    CursorNumber1 bigint NOT NULL,
    CursorNumber2 bigint NOT NULL,
    CursorValue1 nvarchar(100) NULL,
    CursorValue2 nvarchar(100) NULL,
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.OutboundCampaign (
    OutboundCampaignId bigint IDENTITY PRIMARY KEY,
    CampaignKey varbinary(32) NOT NULL,
    DisplayName nvarchar(250) NULL,
    TargetCount int NOT NULL,
    CreatedBy nvarchar(250) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.OutboundMessage (
    OutboundMessageId bigint IDENTITY PRIMARY KEY,
    BusinessEventId bigint NULL,
    NotificationAccountId bigint NULL,
    MessageTemplateVersionId bigint NULL,
    OutboundCampaignId bigint NULL,
    ScheduledJobExecutionId bigint NULL,
    AutoReplyRequestId bigint NULL,
    ResendOfMessageId bigint NULL,
    SourceKind tinyint NOT NULL DEFAULT 0,
    PayloadKind tinyint NOT NULL DEFAULT 0,
    RecipientType tinyint NOT NULL,
    RecipientAddress nvarchar(200) NOT NULL,
    MessageText nvarchar(max) NULL,
    ReplyToProviderMessageId nvarchar(200) NULL,
    PreferredSenderDeviceAddress nvarchar(200) NULL,
    RoutingOperationCode nvarchar(100) NULL,
    RoutingBranchReference nvarchar(200) NULL,
    ResolvedWhatsAppDeviceId bigint NULL,
    ResolvedSenderDeviceAddress nvarchar(200) NULL,
    ContentMode tinyint NULL,
    RenderFormat tinyint NULL,
    IncludeBalance bit NULL,
    DeferredReason nvarchar(200) NULL,
    State tinyint NOT NULL,
    StateChangedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    OutgoingIdempotencyKey varbinary(32) NOT NULL UNIQUE,
    AvailableUtc datetime2(3) NULL,
    AttemptCount int NOT NULL DEFAULT 0,
    LeaseOwner nvarchar(200) NULL,
    LeaseToken uniqueidentifier NULL,
    LeaseExpiresUtc datetime2(3) NULL,
    SentUtc datetime2(3) NULL,
    CancelledUtc datetime2(3) NULL,
    CancelledBy nvarchar(250) NULL,
    CancelReason nvarchar(500) NULL,
    CreatedBy nvarchar(250) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    RowVer rowversion
);

CREATE TABLE dbo.OutboundAttachment (
    OutboundAttachmentId bigint IDENTITY PRIMARY KEY,
    OutboundMessageId bigint NOT NULL,
    DocumentTemplateVersionId bigint NULL,
    FileName nvarchar(260) NOT NULL,
    ContentType nvarchar(100) NOT NULL,
    RenderFormat tinyint NOT NULL,
    RenderedBytes varbinary(max) NOT NULL,
    ContentHash varbinary(32) NULL,
    DeliveryKind tinyint NOT NULL,
    MetadataText nvarchar(max) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.OutboundTemplateRequest (
    OutboundMessageId bigint NOT NULL PRIMARY KEY,
    RequestKey uniqueidentifier NOT NULL,
    PreparedJson nvarchar(max) NOT NULL,
    Phase tinyint NOT NULL DEFAULT 0,
    FrozenRequestJson nvarchar(max) NULL,
    FrozenSessionId uniqueidentifier NULL,
    SubmitStartedUtc datetime2(3) NULL,
    RequestId uniqueidentifier NULL,
    OutgoingMessageId uniqueidentifier NULL,
    PreparationStatus nvarchar(50) NULL,
    DeliveryStatus int NULL,
    LastHttpStatus int NULL,
    SafeErrorCode nvarchar(100) NULL,
    AcceptedUtc datetime2(3) NULL,
    LastCheckedUtc datetime2(3) NULL,
    NextCheckUtc datetime2(3) NULL,
    FailureCount int NOT NULL DEFAULT 0,
    PollCount int NOT NULL DEFAULT 0,
    RowVersion rowversion
);

CREATE TABLE dbo.OutboundMessageAttentionReview (
    OutboundMessageId bigint NOT NULL PRIMARY KEY,
    State tinyint NOT NULL,
    StateChangedUtc datetime2(3) NOT NULL,
    AttemptCount int NOT NULL,
    IsReviewed bit NOT NULL,
    VersionNo bigint NOT NULL,
    ReviewedUtc datetime2(3) NOT NULL,
    ReviewedBy nvarchar(250) NULL,
    Note nvarchar(500) NULL
);

CREATE TABLE dbo.DeliveryAttempt (
    DeliveryAttemptId bigint IDENTITY PRIMARY KEY,
    OutboundMessageId bigint NOT NULL,
    AttemptNo int NOT NULL,
    StartedUtc datetime2(3) NOT NULL,
    CompletedUtc datetime2(3) NULL,
    ResultClass tinyint NULL,
    ProviderReferenceId nvarchar(200) NULL,
    ErrorCode nvarchar(100) NULL,
    ErrorText nvarchar(1000) NULL,
    DurationMs int NULL
);

CREATE TABLE dbo.OperatorAuditEvent (
    OperatorAuditEventId bigint IDENTITY PRIMARY KEY,
    EventType nvarchar(100) NOT NULL,
    EntityType nvarchar(100) NOT NULL,
    EntityId nvarchar(100) NULL,
    OperatorName nvarchar(250) NULL,
    Reason nvarchar(500) NULL,
    SafeMetadata nvarchar(max) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.DiagnosticEvent (
    DiagnosticEventId bigint IDENTITY PRIMARY KEY,
    EventName nvarchar(200) NOT NULL,
    Severity tinyint NOT NULL,
    DetailText nvarchar(max) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.WorkerHeartbeat (
    ServiceName nvarchar(200) NOT NULL,
    InstanceId uniqueidentifier NOT NULL,
    MachineName nvarchar(200) NOT NULL,
    ProcessId int NOT NULL,
    ApplicationVersion nvarchar(50) NOT NULL,
    StartedUtc datetime2(3) NOT NULL,
    LastHeartbeatUtc datetime2(3) NOT NULL,
    StoppedUtc datetime2(3) NULL,
    PRIMARY KEY (ServiceName, InstanceId)
);

CREATE TABLE dbo.IncomingMessage (
    IncomingMessageId bigint IDENTITY PRIMARY KEY,
    ProviderMessageId nvarchar(200) NOT NULL UNIQUE,
    ProviderEventId nvarchar(200) NULL,
    ProviderConversationId nvarchar(200) NOT NULL,
    ConversationType tinyint NOT NULL,
    SenderAddress nvarchar(200) NOT NULL,
    SenderNormalizedPhone nvarchar(50) NULL,
    GroupMemberAddress nvarchar(200) NULL,
    GroupMemberNormalizedPhone nvarchar(50) NULL,
    ReceiverDeviceAddress nvarchar(200) NOT NULL,
    MessageText nvarchar(max) NULL,
    ReplyToProviderMessageId nvarchar(200) NULL,
    ReceivedUtc datetime2(3) NOT NULL,
    State tinyint NOT NULL DEFAULT 0,
    AvailableUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    AttemptCount int NOT NULL DEFAULT 0,
    LeaseOwner nvarchar(200) NULL,
    LeaseToken uniqueidentifier NULL,
    LeaseExpiresUtc datetime2(3) NULL,
    LastError nvarchar(1000) NULL,
    CompletedUtc datetime2(3) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.AutoReplyCommand (
    AutoReplyCommandId bigint IDENTITY PRIMARY KEY,
    ActionCode nvarchar(100) NOT NULL,
    LegacyNumber int NULL,
    ServiceName nvarchar(250) NULL,
    HandlerKind tinyint NOT NULL,
    TextReply nvarchar(max) NULL,
    IsActive bit NOT NULL DEFAULT 1,
    ProcessingNoticeEnabled bit NOT NULL DEFAULT 0,
    ProcessingNoticeText nvarchar(max) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    RowVer rowversion
);

CREATE TABLE dbo.AutoReplyAlias (
    AutoReplyAliasId bigint IDENTITY PRIMARY KEY,
    AutoReplyCommandId bigint NOT NULL,
    AliasText nvarchar(200) NOT NULL,
    NormalizedAlias nvarchar(200) NOT NULL,
    IsActive bit NOT NULL DEFAULT 1,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.AutoReplyRequest (
    AutoReplyRequestId bigint IDENTITY PRIMARY KEY,
    IncomingMessageId bigint NOT NULL,
    AutoReplyCommandId bigint NOT NULL,
    NotificationAccountId bigint NULL,
    ParsedCommandToken nvarchar(200) NULL,
    RawArgumentsText nvarchar(max) NULL,
    State tinyint NOT NULL DEFAULT 0,
    AvailableUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    AttemptCount int NOT NULL DEFAULT 0,
    LeaseOwner nvarchar(200) NULL,
    LeaseToken uniqueidentifier NULL,
    LeaseExpiresUtc datetime2(3) NULL,
    LastError nvarchar(1000) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    CompletedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.AutoReplyRequestAccountCandidate (
    AutoReplyRequestAccountCandidateId bigint IDENTITY PRIMARY KEY,
    AutoReplyRequestId bigint NOT NULL,
    NotificationAccountId bigint NOT NULL
);

CREATE TABLE dbo.PublishedExchangeRate (
    PublishedExchangeRateId bigint IDENTITY PRIMARY KEY,
    CurrencyName nvarchar(100) NOT NULL,
    BuyPrice decimal(18,6) NULL,
    SellPrice decimal(18,6) NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    DisplayOrder int NOT NULL DEFAULT 0,
    LegacyId bigint NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.ProviderAccount (
    ProviderAccountId bigint IDENTITY PRIMARY KEY,
    ProviderCode nvarchar(50) NOT NULL,
    BaseUrl nvarchar(500) NOT NULL,
    UserName nvarchar(200) NULL,
    CustomerId nvarchar(100) NULL,
    CompanyName nvarchar(250) NULL,
    IsEnabled bit NOT NULL DEFAULT 1,
    UpdatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    RowVer rowversion
);

CREATE TABLE dbo.ProviderFeature (
    ProviderAccountId bigint NOT NULL,
    FeatureCode nvarchar(200) NOT NULL,
    PRIMARY KEY (ProviderAccountId, FeatureCode)
);

CREATE TABLE dbo.ProviderSession (
    ProviderSessionId bigint IDENTITY PRIMARY KEY,
    ProviderAccountId bigint NOT NULL,
    ProtectedAccessToken varbinary(max) NULL,
    ProtectedRefreshToken varbinary(max) NULL,
    TokenType nvarchar(50) NULL,
    Scope nvarchar(200) NULL,
    ExpiresUtc datetime2(3) NULL,
    IsActive bit NOT NULL DEFAULT 0,
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);

CREATE TABLE dbo.LegacyMigrationRun (
    MigrationRunId uniqueidentifier NOT NULL PRIMARY KEY,
    LegacyDatabaseFingerprint nvarchar(128) NOT NULL,
    MigrationMode nvarchar(20) NOT NULL,
    State tinyint NOT NULL,
    PlanSha256 nvarchar(64) NULL,
    ToolVersion nvarchar(50) NULL,
    StartedUtc datetime2(3) NOT NULL,
    CompletedUtc datetime2(3) NULL,
    SummaryJson nvarchar(max) NULL
);

CREATE TABLE dbo.LegacyMigrationIssue (
    LegacyMigrationIssueId bigint IDENTITY PRIMARY KEY,
    MigrationRunId uniqueidentifier NOT NULL,
    Severity tinyint NOT NULL,
    EntityType nvarchar(100) NULL,
    LegacyKey nvarchar(200) NULL,
    IssueCode nvarchar(100) NOT NULL,
    IssueText nvarchar(max) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.LegacyEntityMap (
    LegacyEntityMapId bigint IDENTITY PRIMARY KEY,
    LegacyDatabaseFingerprint nvarchar(128) NOT NULL,
    LegacyEntityType nvarchar(100) NOT NULL,
    LegacyKey nvarchar(200) NOT NULL,
    TargetEntityType nvarchar(100) NOT NULL,
    TargetEntityId bigint NOT NULL,
    SourceSha256 nvarchar(64) NOT NULL,
    MigrationRunId uniqueidentifier NOT NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL
);

CREATE TABLE dbo.LegacySettingArchive (
    LegacySettingArchiveId bigint IDENTITY PRIMARY KEY,
    LegacyDatabaseFingerprint nvarchar(128) NOT NULL,
    LegacyTable nvarchar(128) NOT NULL,
    LegacyKey nvarchar(200) NOT NULL,
    SettingName nvarchar(200) NULL,
    SettingValue nvarchar(max) NULL,
    IsGroup bit NULL,
    ParentLegacyKey nvarchar(200) NULL,
    HasBinaryPayload bit NOT NULL,
    SourceSha256 nvarchar(64) NOT NULL,
    MigrationRunId uniqueidentifier NOT NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.LegacyDeviceRouteIntent (
    LegacyDeviceRouteIntentId bigint IDENTITY PRIMARY KEY,
    LegacyDatabaseFingerprint nvarchar(128) NOT NULL,
    LegacyKey nvarchar(200) NOT NULL,
    LegacySenderAddress nvarchar(200) NULL,
    OperationCode nvarchar(100) NULL,
    BranchScope nvarchar(200) NULL,
    DestinationType tinyint NOT NULL,
    WasEnabled bit NOT NULL,
    IsResolved bit NOT NULL DEFAULT 0,
    ResolvedDeviceRouteId bigint NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME(),
    UpdatedUtc datetime2(3) NULL
);

CREATE TABLE dbo.ProviderRealtimeHealth (
    ProviderCode nvarchar(50) NOT NULL PRIMARY KEY,
    WorkerInstanceId uniqueidentifier NOT NULL,
    State tinyint NOT NULL,
    RetryAttempt bigint NOT NULL,
    LastStateChangedUtc datetime2(3) NOT NULL,
    LastConnectedUtc datetime2(3) NULL,
    LastFailureUtc datetime2(3) NULL,
    LastFailureCode nvarchar(100) NULL,
    LastFailureType nvarchar(200) NULL,
    UpdatedUtc datetime2(3) NOT NULL
);

CREATE TABLE dbo.ProviderRealtimeError (
    ProviderRealtimeErrorId bigint IDENTITY PRIMARY KEY,
    ProviderCode nvarchar(50) NOT NULL,
    WorkerInstanceId uniqueidentifier NOT NULL,
    State tinyint NOT NULL,
    Attempt bigint NOT NULL,
    ErrorCode nvarchar(100) NOT NULL,
    FailureType nvarchar(200) NOT NULL,
    DetailText nvarchar(1000) NULL,
    CreatedUtc datetime2(3) NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.WhatsAppDevice (
    WhatsAppDeviceId bigint IDENTITY PRIMARY KEY,
    ProviderAccountId bigint NOT NULL,
    ProviderSessionId uniqueidentifier NOT NULL,
    SessionName nvarchar(200) NULL,
    PhoneE164 nvarchar(50) NULL,
    ProviderStatus nvarchar(50) NULL,
    IsConnected bit NOT NULL DEFAULT 0,
    LastRefreshedUtc datetime2(3) NULL,
    UNIQUE (ProviderAccountId, ProviderSessionId)
);

CREATE TABLE dbo.WhatsAppDeviceRoute (
    WhatsAppDeviceRouteId bigint IDENTITY PRIMARY KEY,
    WhatsAppDeviceId bigint NOT NULL,
    OperationCode nvarchar(100) NOT NULL DEFAULT N'*',
    BranchScope nvarchar(100) NOT NULL DEFAULT N'*',
    DestinationType tinyint NOT NULL DEFAULT 0,
    Priority int NOT NULL DEFAULT 100,
    IsEnabled bit NOT NULL DEFAULT 1,
    UpdatedUtc datetime2(3) NULL,
    RowVer rowversion
);
