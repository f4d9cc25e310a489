/*
 * Maps named UI strings to entries of an embedded resource table and picks the text for the
 * current UI culture each time a property is read. Every public property is a one-line wrapper
 * over the private Get method. Get asks the single shared ResourceManager for its key and throws
 * when no culture level holds it. Keys come from string literals in the first block and from
 * nameof of the property itself in the rest, so in both parts the key matches the property name.
 * Nothing is cached in this class; the ResourceManager keeps the resource sets it has loaded.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.Globalization;
using System.Resources;

/// <summary>
/// Callers read these static properties directly, with no instance to create or pass around. Get is
/// private, so the UI cannot ask this table for an arbitrary key. Every string it needs from here
/// must have its own property, and that property's key must exist in the resource table.
/// </summary>
public static class ReplacementText
{
    /// <summary>
    /// The base name must equal the manifest name of the embedded .resources stream. For a .resx
    /// this is normally the default namespace plus the folder path plus the file name. The
    /// constructor does not check it. A wrong base name only shows on the first GetString, where
    /// ResourceManager itself throws MissingManifestResourceException, so every property fails
    /// together. The assembly argument locates the neutral resources. Culture-specific entries are
    /// looked up in satellite assemblies of that same assembly.
    /// </summary>
    private static readonly ResourceManager _resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementStrings",
        typeof(ReplacementText).Assembly);

    /// <summary>
    /// The four window-caption keys are written as literals, which the compiler does not check. A
    /// literal that differs from the resource entry by any letter still compiles but throws at
    /// first read. Matching is case-sensitive because IgnoreCase is left at its default of false.
    /// </summary>
    public static string WindowMinimize => Get("WindowMinimize");
    public static string WindowMaximize => Get("WindowMaximize");
    public static string WindowRestore => Get("WindowRestore");
    public static string WindowClose => Get("WindowClose");
    /// <summary>
    /// DialogYes through DialogCancel are separate keys from the later Cancel, Close and Save
    /// entries. Changing or translating one of them leaves the others untouched, even where a
    /// culture shows the same words.
    /// </summary>
    public static string DialogYes => Get("DialogYes");
    public static string DialogNo => Get("DialogNo");
    public static string DialogOk => Get("DialogOk");
    public static string DialogCancel => Get("DialogCancel");

    /// <summary>
    /// Unlike the nameof block further down, renaming a property here leaves its key as it was.
    /// Changing a literal means renaming the entry in the neutral resources and in every satellite
    /// that carries it. Otherwise that culture falls back to a parent culture's text, or throws if
    /// no level has the key.
    /// </summary>
    public static string InheritDefault => Get("InheritDefault");
    public static string AccountImpactSummary => Get("AccountImpactSummary");
    public static string AccountLoadFailed => Get("AccountLoadFailed");
    public static string BindingUsesDefault => Get("BindingUsesDefault");
    public static string BindingSavedStatus => Get("BindingSavedStatus");
    public static string TemplatesLoadFailed => Get("TemplatesLoadFailed");
    /// <summary>
    /// Each getter does a fresh lookup on every read. A status line that reads this property after
    /// the UI culture changes gets the new culture's text. A value copied into a field earlier
    /// keeps the old text.
    /// </summary>
    public static string WorkerResponseCheck => Get("WorkerResponseCheck");
    public static string ProviderAuthActive => Get("ProviderAuthActive");
    public static string ProviderAuthRequired => Get("ProviderAuthRequired");
    public static string ProviderUrlRequired => Get("ProviderUrlRequired");
    public static string ProviderSignOutTitle => Get("ProviderSignOutTitle");
    public static string ProviderSignOutPrompt => Get("ProviderSignOutPrompt");
    public static string ProviderSignedOut => Get("ProviderSignedOut");
    public static string ProviderSignOutFailed => Get("ProviderSignOutFailed");
    public static string ProviderSessionCreated => Get("ProviderSessionCreated");
    public static string ProviderRouteSaved => Get("ProviderRouteSaved");
    public static string ProviderDeleteSessionPrompt => Get("ProviderDeleteSessionPrompt");
    public static string MessageClaimedReason => Get("MessageClaimedReason");
    public static string UnsupportedSendMethod => Get("UnsupportedSendMethod");
    public static string IncomingClaimedReason => Get("IncomingClaimedReason");
    public static string InvalidSenderPhone => Get("InvalidSenderPhone");
    public static string RateLimited => Get("RateLimited");
    public static string IncomingLoadFailed => Get("IncomingLoadFailed");
    public static string MessageMissing => Get("MessageMissing");
    public static string OutboxLoadFailed => Get("OutboxLoadFailed");
    public static string QueueInsertFailed => Get("QueueInsertFailed");
    /// <summary>
    /// CurrentUICulture is set per thread. A property read on a worker thread uses that thread's
    /// culture, which can differ from the UI thread's. Read these strings on the thread whose
    /// culture should apply.
    /// </summary>
    public static string ChooseSendFile => Get("ChooseSendFile");
    public static string ExportMessagesTitle => Get("ExportMessagesTitle");
    public static string CopiedMessageQueued => Get("CopiedMessageQueued");
    public static string ManualMessagesQueued => Get("ManualMessagesQueued");
    public static string MessagesExported => Get("MessagesExported");
    public static string GroupConfigured => Get("GroupConfigured");
    public static string GroupNotConfigured => Get("GroupNotConfigured");
    public static string GroupLiveSource => Get("GroupLiveSource");
    public static string GroupSavedSource => Get("GroupSavedSource");
    public static string GroupUnknownLocal => Get("GroupUnknownLocal");
    public static string GroupsFallback => Get("GroupsFallback");
    public static string GroupsPhoneRequired => Get("GroupsPhoneRequired");
    public static string GroupsCacheFailed => Get("GroupsCacheFailed");
    public static string GroupMissing => Get("GroupMissing");
    public static string GroupSyncFailed => Get("GroupSyncFailed");
    /// <summary>
    /// Failure happens per read, not at startup. A missing entry such as AllowDeleteFailed goes
    /// unnoticed until that failure path actually shows its message. Error paths need their keys
    /// checked against the resource file as much as the common ones.
    /// </summary>
    public static string AllowPhoneRequired => Get("AllowPhoneRequired");
    public static string AllowAlreadyExists => Get("AllowAlreadyExists");
    public static string AllowAddFailed => Get("AllowAddFailed");
    public static string AllowAdded => Get("AllowAdded");
    public static string AllowMemberAddFailed => Get("AllowMemberAddFailed");
    public static string AllowDeleteTitle => Get("AllowDeleteTitle");
    public static string AllowDeletePrompt => Get("AllowDeletePrompt");
    public static string AllowDeleteFailed => Get("AllowDeleteFailed");
    public static string AllowDeleted => Get("AllowDeleted");
    public static string AllowMemberDeleteFailed => Get("AllowMemberDeleteFailed");
    public static string AllowSaveFailed => Get("AllowSaveFailed");
    public static string AccountMissing => Get("AccountMissing");
    public static string AccountConnectionsAdvice => Get("AccountConnectionsAdvice");
    public static string AccountImportFailed => Get("AccountImportFailed");
    /// <summary>
    /// GetString returns an entry that exists with empty text as an empty string. Only a key absent
    /// at every culture level reaches the exception in Get.
    /// </summary>
    public static string FinancialUnchanged => Get("FinancialUnchanged");
    public static string DestinationNotPrepared => Get("DestinationNotPrepared");
    public static string TaskIdentifierHint => Get("TaskIdentifierHint");
    public static string TaskLoadFailed => Get("TaskLoadFailed");
    public static string TaskServiceRequired => Get("TaskServiceRequired");
    public static string TaskRunRequested => Get("TaskRunRequested");
    public static string TaskUncertainRun => Get("TaskUncertainRun");
    public static string TaskNewStatus => Get("TaskNewStatus");
    public static string TaskGraceInvalid => Get("TaskGraceInvalid");
    public static string TaskChanged => Get("TaskChanged");
    public static string TaskNotSaved => Get("TaskNotSaved");
    public static string TaskSavedStatus => Get("TaskSavedStatus");
    public static string TaskSaveError => Get("TaskSaveError");
    /// <summary>
    /// These six Scheduler advice keys and SchedulerReadyAdvice a few lines down are independent
    /// entries. The order of properties in this class has no effect on lookup, so related keys may
    /// sit apart.
    /// </summary>
    public static string SchedulerDisabledAdvice => Get("SchedulerDisabledAdvice");
    public static string SchedulerDelayedAdvice => Get("SchedulerDelayedAdvice");
    public static string SchedulerNoResponseAdvice => Get("SchedulerNoResponseAdvice");
    public static string SchedulerStoppedAdvice => Get("SchedulerStoppedAdvice");
    public static string SchedulerNotInstalledAdvice => Get("SchedulerNotInstalledAdvice");
    public static string SchedulerDbUnavailableAdvice => Get("SchedulerDbUnavailableAdvice");
    public static string TaskLoadedStatus => Get("TaskLoadedStatus");
    public static string TaskEditStatus => Get("TaskEditStatus");
    public static string SchedulerReadyAdvice => Get("SchedulerReadyAdvice");
    /// <summary>
    /// What comes back is the raw resource text. Get does no formatting or substitution of any
    /// kind, so anything that fills values into a string like WorkerStoppedAt is done by the
    /// caller.
    /// </summary>
    public static string WorkerDelayed => Get("WorkerDelayed");
    public static string WorkerResponseReadFailed => Get("WorkerResponseReadFailed");
    public static string WorkerResponseMissing => Get("WorkerResponseMissing");
    public static string WorkerStoppedAt => Get("WorkerStoppedAt");
    public static string WorkerRespondedSince => Get("WorkerRespondedSince");
    public static string WorkerStartedAdvice => Get("WorkerStartedAdvice");
    public static string WorkerRestartedAdvice => Get("WorkerRestartedAdvice");
    public static string WorkerResponseUnavailable => Get("WorkerResponseUnavailable");
    public static string WorkerSlowAdvice => Get("WorkerSlowAdvice");
    public static string ReceptionAuthRequired => Get("ReceptionAuthRequired");
    public static string ExpiredSendLeases => Get("ExpiredSendLeases");
    public static string SendingIdle => Get("SendingIdle");
    /// <summary>
    /// These keys close the block whose keys are typed by hand. A literal-keyed property added here
    /// works like the rest. However, the compiler will not catch a mismatch between the literal and
    /// the property name, which the nameof form below rules out.
    /// </summary>
    public static string CredentialsForgotten => Get("CredentialsForgotten");
    public static string ForgetFailed => Get("ForgetFailed");
    public static string SavedCredentialsAdvice => Get("SavedCredentialsAdvice");

    /// <summary>
    /// Reads CurrentUICulture again on each call. ResourceManager walks from that culture to its
    /// parents and then to the neutral table, returning null only when no level has the key. For
    /// example, with the UI culture set to fr-CA, Get("Retry") tries fr-CA, then fr, then neutral.
    /// If none holds Retry, it throws with the message Missing replacement UI text: Retry.
    /// ResourceManager throws the same exception type when the base name is not found, so callers
    /// can tell the two apart only by the message.
    /// </summary>
    private static string Get(string key) =>
        _resources.GetString(key, CultureInfo.CurrentUICulture)
            ?? throw new MissingManifestResourceException("Missing replacement UI text: " + key);

    /// <summary>
    /// From here on each key is nameof the property, which the compiler turns into the bare member
    /// name, so the key always equals the property name. Renaming a property with a refactoring
    /// tool therefore changes its key as well. The resource entry must be renamed with it, or the
    /// new name throws on first read.
    /// </summary>
    public static string Overview => Get(nameof(Overview));
    public static string Messages => Get(nameof(Messages));
    public static string Outbox => Get(nameof(Outbox));
    public static string Inbox => Get(nameof(Inbox));
    public static string Customers => Get(nameof(Customers));
    public static string Accounts => Get(nameof(Accounts));
    public static string Groups => Get(nameof(Groups));
    public static string Automation => Get(nameof(Automation));
    public static string Scheduler => Get(nameof(Scheduler));
    public static string AutoReply => Get(nameof(AutoReply));
    public static string ExchangeRates => Get(nameof(ExchangeRates));
    public static string TemplatesDocuments => Get(nameof(TemplatesDocuments));
    public static string Templates => Get(nameof(Templates));
    public static string Documents => Get(nameof(Documents));
    public static string Reports => Get(nameof(Reports));
    /// <summary>
    /// Inside this class the simple name System now binds to this property, because member lookup
    /// finds it before the namespace. Code added to this class that needs a type from the System
    /// namespace must write global::System. The using directives sit at namespace level, outside
    /// the class, so they still resolve as before.
    /// </summary>
    public static string System => Get(nameof(System));
    public static string Connection => Get(nameof(Connection));
    public static string Diagnostics => Get(nameof(Diagnostics));
    public static string NewMessage => Get(nameof(NewMessage));
    public static string Brand => Get(nameof(Brand));
    public static string BackgroundNotice => Get(nameof(BackgroundNotice));
    public static string AccessDenied => Get(nameof(AccessDenied));
    public static string Unavailable => Get(nameof(Unavailable));
    public static string Loading => Get(nameof(Loading));
    /// <summary>
    /// Inside this class the unqualified name Empty means this property, not String.Empty. The form
    /// string.Empty is unaffected because the type keyword qualifies it.
    /// </summary>
    public static string Empty => Get(nameof(Empty));
    public static string Retry => Get(nameof(Retry));
    public static string Refresh => Get(nameof(Refresh));
    public static string Export => Get(nameof(Export));
    public static string ExportHint => Get(nameof(ExportHint));
    public static string OutboxHint => Get(nameof(OutboxHint));
    public static string Search => Get(nameof(Search));
    /// <summary>
    /// Account and Accounts are different keys. ResourceManager matches whole names exactly, so
    /// neither entry stands in for the other when one is missing.
    /// </summary>
    public static string Account => Get(nameof(Account));
    public static string Recipient => Get(nameof(Recipient));
    public static string Operation => Get(nameof(Operation));
    public static string State => Get(nameof(State));
    public static string AllFilters => Get(nameof(AllFilters));
    public static string FromDate => Get(nameof(FromDate));
    public static string ToDate => Get(nameof(ToDate));
    public static string Attention => Get(nameof(Attention));
    public static string LoadMore => Get(nameof(LoadMore));
    /// <summary>
    /// Like every property here, Id is computed at run time, not a constant. It cannot serve as an
    /// attribute argument, a switch case label or a default parameter value.
    /// </summary>
    public static string Id => Get(nameof(Id));
    public static string Created => Get(nameof(Created));
    public static string Attempts => Get(nameof(Attempts));
    public static string Details => Get(nameof(Details));
    public static string SelectMessage => Get(nameof(SelectMessage));
    public static string Reason => Get(nameof(Reason));
    public static string Review => Get(nameof(Review));
    public static string Reopen => Get(nameof(Reopen));
    public static string ReviewNote => Get(nameof(ReviewNote));
    public static string Copy => Get(nameof(Copy));
    public static string CopyConfirm => Get(nameof(CopyConfirm));
    public static string Back => Get(nameof(Back));
    /// <summary>
    /// Cancel, CancelReason, CancelConfirm and the earlier DialogCancel are four separate entries.
    /// A screen that switches from one of these properties to another switches resource entry, even
    /// if a culture shows the same words for both.
    /// </summary>
    public static string Cancel => Get(nameof(Cancel));
    public static string CancelReason => Get(nameof(CancelReason));
    public static string CancelConfirm => Get(nameof(CancelConfirm));
    public static string Advanced => Get(nameof(Advanced));
    public static string MessageText => Get(nameof(MessageText));
    public static string AttemptResult => Get(nameof(AttemptResult));
    public static string Duration => Get(nameof(Duration));
    public static string ProviderReference => Get(nameof(ProviderReference));
    public static string Error => Get(nameof(Error));
    public static string Snapshot => Get(nameof(Snapshot));
    public static string TemplateVersion => Get(nameof(TemplateVersion));
    public static string LastCheck => Get(nameof(LastCheck));
    public static string ReviewHistory => Get(nameof(ReviewHistory));
    public static string Reviewer => Get(nameof(Reviewer));
    public static string ReviewedAt => Get(nameof(ReviewedAt));
    public static string ReplacementId => Get(nameof(ReplacementId));
    /// <summary>
    /// Service, Realtime, Sending and Provider are plain label keys with no link to each other in
    /// this class. Removing one entry from the resource table only breaks reads of that one
    /// property.
    /// </summary>
    public static string Service => Get(nameof(Service));
    public static string Realtime => Get(nameof(Realtime));
    public static string Sending => Get(nameof(Sending));
    public static string Provider => Get(nameof(Provider));
    public static string CheckUpdates => Get(nameof(CheckUpdates));
    public static string OfflineUpdate => Get(nameof(OfflineUpdate));
    public static string Dismiss => Get(nameof(Dismiss));
    /// <summary>
    /// A view that shows LoadedCount or SelectionCount gets whatever text the current culture holds
    /// at the moment it reads. Nothing in this class raises a change notification, so shown text
    /// updates only when the view reads the property again.
    /// </summary>
    public static string LoadedCount => Get(nameof(LoadedCount));
    public static string SelectionCount => Get(nameof(SelectionCount));
    public static string SendAccess => Get(nameof(SendAccess));
    public static string SentAt => Get(nameof(SentAt));
    public static string ResendOf => Get(nameof(ResendOf));
    public static string StartedAt => Get(nameof(StartedAt));
    public static string CompletedAt => Get(nameof(CompletedAt));
    public static string ErrorDetails => Get(nameof(ErrorDetails));
    public static string LoadedSearch => Get(nameof(LoadedSearch));
    public static string LoadedSearchHint => Get(nameof(LoadedSearchHint));
    /// <summary>
    /// Period and AllPeriods resolve independently. If a satellite has one but lacks the other,
    /// that culture shows translated text for the first and neutral text for the second, with no
    /// error.
    /// </summary>
    public static string Period => Get(nameof(Period));
    public static string AllPeriods => Get(nameof(AllPeriods));
    public static string Today => Get(nameof(Today));
    public static string LastEightHours => Get(nameof(LastEightHours));
    public static string LastSevenDays => Get(nameof(LastSevenDays));
    public static string All => Get(nameof(All));
    public static string Intervention => Get(nameof(Intervention));
    /// <summary>
    /// These strings change with culture. Code that decides state by comparing shown text with
    /// Failed, RetryScheduled or PendingReview would get different answers per culture. Decisions
    /// belong on the underlying data, with these properties used only for display.
    /// </summary>
    public static string Failed => Get(nameof(Failed));
    public static string RetryScheduled => Get(nameof(RetryScheduled));
    public static string PendingReview => Get(nameof(PendingReview));
    public static string LoadedCountersHint => Get(nameof(LoadedCountersHint));
    public static string ClearLoadedFilters => Get(nameof(ClearLoadedFilters));
    public static string QueryFilters => Get(nameof(QueryFilters));
    public static string ApplyQuery => Get(nameof(ApplyQuery));
    public static string VisibleCount => Get(nameof(VisibleCount));
    public static string LastRefresh => Get(nameof(LastRefresh));
    public static string CopyId => Get(nameof(CopyId));
    public static string IdCopied => Get(nameof(IdCopied));
    public static string Timeline => Get(nameof(Timeline));
    public static string QueueAccepted => Get(nameof(QueueAccepted));
    public static string ProviderSubmission => Get(nameof(ProviderSubmission));
    public static string ProviderAccepted => Get(nameof(ProviderAccepted));
    public static string FrozenTemplate => Get(nameof(FrozenTemplate));
    /// <summary>
    /// Inside this class, short names such as Session, State, Service and Error resolve to these
    /// properties first. A type with the same simple name from another namespace needs qualifying
    /// in any code added here.
    /// </summary>
    public static string Session => Get(nameof(Session));
    public static string NotInReadContract => Get(nameof(NotInReadContract));
    public static string MessageKind => Get(nameof(MessageKind));
    /// <summary>
    /// The key is the member name BelritraTemplate exactly as spelled. GR08Belritra near the end is
    /// a different key and does not share its entry.
    /// </summary>
    public static string BelritraTemplate => Get(nameof(BelritraTemplate));
    public static string LocalMessage => Get(nameof(LocalMessage));
    public static string SubmitStarted => Get(nameof(SubmitStarted));
    public static string NotStarted => Get(nameof(NotStarted));
    public static string RecordedOnly => Get(nameof(RecordedOnly));
    public static string CannotRecall => Get(nameof(CannotRecall));
    public static string FinalCancellation => Get(nameof(FinalCancellation));
    public static string AlreadyCancelled => Get(nameof(AlreadyCancelled));
    public static string CanCancelHint => Get(nameof(CanCancelHint));
    public static string CancelCopyHint => Get(nameof(CancelCopyHint));
    public static string Preparation => Get(nameof(Preparation));
    public static string Heartbeat => Get(nameof(Heartbeat));
    public static string Sessions => Get(nameof(Sessions));
    public static string ReadOnlySource => Get(nameof(ReadOnlySource));
    public static string SourceUnknown => Get(nameof(SourceUnknown));
    public static string OpenSystem => Get(nameof(OpenSystem));
    public static string OpenConnection => Get(nameof(OpenConnection));
    public static string LoadedScope => Get(nameof(LoadedScope));
    public static string DetailsCurrent => Get(nameof(DetailsCurrent));
    public static string NoReadReceipt => Get(nameof(NoReadReceipt));
    public static string ClipboardUnavailable => Get(nameof(ClipboardUnavailable));
    public static string UnknownFrozenSession => Get(nameof(UnknownFrozenSession));
    public static string UnknownFrozenTemplate => Get(nameof(UnknownFrozenTemplate));
    public static string LocalDevice => Get(nameof(LocalDevice));
    public static string AllSessions => Get(nameof(AllSessions));
    public static string CurrentAccountFilter => Get(nameof(CurrentAccountFilter));
    public static string SourceNotConfigured => Get(nameof(SourceNotConfigured));
    /// <summary>
    /// The Task-prefixed properties in this part all key on their own names. The hand-keyed Task
    /// entries in the first block are separate keys. For example, TaskSaved here and
    /// TaskSavedStatus above need two entries.
    /// </summary>
    public static string TaskSection => Get(nameof(TaskSection));
    public static string TaskGenerated => Get(nameof(TaskGenerated));
    public static string SourceManualCheck => Get(nameof(SourceManualCheck));
    public static string SourceChecking => Get(nameof(SourceChecking));
    public static string SourceCompatible => Get(nameof(SourceCompatible));
    public static string SourceIncompatible => Get(nameof(SourceIncompatible));
    public static string SourceCheckFailed => Get(nameof(SourceCheckFailed));
    public static string OpenLocalTemplate => Get(nameof(OpenLocalTemplate));
    public static string ReviewProviderTemplate => Get(nameof(ReviewProviderTemplate));
    public static string ProviderTemplateReadOnly => Get(nameof(ProviderTemplateReadOnly));
    public static string CheckProviderRequest => Get(nameof(CheckProviderRequest));
    public static string RequestWithoutId => Get(nameof(RequestWithoutId));
    public static string RequestWithoutRevision => Get(nameof(RequestWithoutRevision));
    public static string RequestWorkerOwnsState => Get(nameof(RequestWorkerOwnsState));
    public static string RequestUnresolved => Get(nameof(RequestUnresolved));
    public static string RequestIdentityMismatch => Get(nameof(RequestIdentityMismatch));
    public static string RequestProviderSent => Get(nameof(RequestProviderSent));
    public static string RequestProviderFailed => Get(nameof(RequestProviderFailed));
    public static string RequestProviderWaiting => Get(nameof(RequestProviderWaiting));
    public static string ContextActionFailed => Get(nameof(ContextActionFailed));
    public static string TasksLoadFailed => Get(nameof(TasksLoadFailed));
    public static string TaskSaved => Get(nameof(TaskSaved));
    public static string TaskSavedReloadFailed => Get(nameof(TaskSavedReloadFailed));
    public static string TaskActiveLock => Get(nameof(TaskActiveLock));
    public static string NewTask => Get(nameof(NewTask));
    public static string EditTask => Get(nameof(EditTask));
    public static string TaskName => Get(nameof(TaskName));
    public static string TaskType => Get(nameof(TaskType));
    public static string TaskTargetDestination => Get(nameof(TaskTargetDestination));
    public static string TaskRecurrence => Get(nameof(TaskRecurrence));
    public static string TaskLastExecution => Get(nameof(TaskLastExecution));
    public static string TaskEnabled => Get(nameof(TaskEnabled));
    public static string TaskDisabled => Get(nameof(TaskDisabled));
    public static string TaskNextRun => Get(nameof(TaskNextRun));
    public static string TaskRunNow => Get(nameof(TaskRunNow));
    public static string TaskRunHint => Get(nameof(TaskRunHint));
    public static string TaskSelect => Get(nameof(TaskSelect));
    public static string TaskNoExecution => Get(nameof(TaskNoExecution));
    public static string TaskAccepted => Get(nameof(TaskAccepted));
    public static string TaskActive => Get(nameof(TaskActive));
    public static string TaskPending => Get(nameof(TaskPending));
    /// <summary>
    /// TaskSave, BindingSave, AccountSave, C2Save, ReplySaveSettings and the plain Save are
    /// separate entries. A change to the general Save entry does not reach any of the prefixed
    /// ones.
    /// </summary>
    public static string TaskSave => Get(nameof(TaskSave));
    public static string TaskClose => Get(nameof(TaskClose));
    public static string TaskReload => Get(nameof(TaskReload));
    public static string TaskDiscardPrompt => Get(nameof(TaskDiscardPrompt));
    public static string TaskDiscard => Get(nameof(TaskDiscard));
    public static string TaskKeepEditing => Get(nameof(TaskKeepEditing));
    public static string TaskTarget => Get(nameof(TaskTarget));
    public static string TaskDestination => Get(nameof(TaskDestination));
    public static string TaskTime => Get(nameof(TaskTime));
    public static string TaskTimeZone => Get(nameof(TaskTimeZone));
    public static string TaskCaption => Get(nameof(TaskCaption));
    public static string TaskMisfire => Get(nameof(TaskMisfire));
    public static string TaskGrace => Get(nameof(TaskGrace));
    public static string TaskTemplate => Get(nameof(TaskTemplate));
    public static string TaskTemplateHint => Get(nameof(TaskTemplateHint));
    public static string TaskEditTemplate => Get(nameof(TaskEditTemplate));
    public static string TaskTemplateUnavailable => Get(nameof(TaskTemplateUnavailable));
    public static string TaskDefaultEnabled => Get(nameof(TaskDefaultEnabled));
    public static string TaskCollectionHint => Get(nameof(TaskCollectionHint));
    public static string TaskPhone => Get(nameof(TaskPhone));
    public static string TaskExecutionLimit => Get(nameof(TaskExecutionLimit));
    public static string TaskUnknownTimeZone => Get(nameof(TaskUnknownTimeZone));
    public static string TaskTemplateScope => Get(nameof(TaskTemplateScope));
    public static string TaskReloadMissing => Get(nameof(TaskReloadMissing));
    public static string TaskLoadingBinding => Get(nameof(TaskLoadingBinding));
    /// <summary>
    /// Each read costs a ResourceManager lookup. When one of these strings is needed across many
    /// rows or many checks, reading it once into a local avoids repeated lookups. It also keeps the
    /// culture the same for that whole pass.
    /// </summary>
    public static string CustomPeriod => Get(nameof(CustomPeriod));
    public static string CustomPeriodRequired => Get(nameof(CustomPeriodRequired));
    public static string CustomPeriodOrder => Get(nameof(CustomPeriodOrder));
    public static string AttemptCountSummary => Get(nameof(AttemptCountSummary));
    public static string TaskDaily => Get(nameof(TaskDaily));
    public static string TaskWeekly => Get(nameof(TaskWeekly));
    public static string TaskMonthStart => Get(nameof(TaskMonthStart));
    public static string TaskMonthEnd => Get(nameof(TaskMonthEnd));
    public static string TaskWeekday => Get(nameof(TaskWeekday));
    public static string TaskTargetSection => Get(nameof(TaskTargetSection));
    public static string TaskRecurrenceSection => Get(nameof(TaskRecurrenceSection));
    public static string TaskTemplateSection => Get(nameof(TaskTemplateSection));
    public static string TaskRunSaved => Get(nameof(TaskRunSaved));
    /// <summary>
    /// The Binding-prefixed properties here sit beside the hand-keyed BindingUsesDefault and
    /// BindingSavedStatus above. The split between literal and nameof keys has no effect at run
    /// time, since both produce the same key string.
    /// </summary>
    public static string BindingReverted => Get(nameof(BindingReverted));
    public static string BindingAmbiguous => Get(nameof(BindingAmbiguous));
    public static string BindingOwn => Get(nameof(BindingOwn));
    public static string BindingInherited => Get(nameof(BindingInherited));
    public static string BindingUnconfigured => Get(nameof(BindingUnconfigured));
    public static string BindingLocal => Get(nameof(BindingLocal));
    public static string BindingSummaryFailed => Get(nameof(BindingSummaryFailed));
    public static string BindingDirty => Get(nameof(BindingDirty));
    public static string BindingMethod => Get(nameof(BindingMethod));
    public static string BindingPublishedTemplate => Get(nameof(BindingPublishedTemplate));
    public static string BindingPinnedHint => Get(nameof(BindingPinnedHint));
    public static string BindingOutput => Get(nameof(BindingOutput));
    public static string BindingRefreshTemplates => Get(nameof(BindingRefreshTemplates));
    public static string BindingMoreTemplates => Get(nameof(BindingMoreTemplates));
    public static string BindingLocalHint => Get(nameof(BindingLocalHint));
    public static string BindingRevert => Get(nameof(BindingRevert));
    public static string BindingSave => Get(nameof(BindingSave));
    public static string BindingDiscardPrompt => Get(nameof(BindingDiscardPrompt));
    public static string BindingRefreshSummary => Get(nameof(BindingRefreshSummary));
    public static string TaskBreadcrumb => Get(nameof(TaskBreadcrumb));
    public static string BindingNotApplicable => Get(nameof(BindingNotApplicable));
    public static string BindingCustomize => Get(nameof(BindingCustomize));
    public static string Close => Get(nameof(Close));
    public static string Save => Get(nameof(Save));
    /// <summary>
    /// Enabled shares no entry with TaskEnabled, C2Enabled, C3AccountEnabled or ReplyEnabled.
    /// ResourceManager has no notion of a key prefix, so each of them must exist on its own.
    /// </summary>
    public static string Enabled => Get(nameof(Enabled));
    public static string Default => Get(nameof(Default));
    public static string CustomizeThisContext => Get(nameof(CustomizeThisContext));
    public static string RevertChanges => Get(nameof(RevertChanges));
    public static string KeepEditingBinding => Get(nameof(KeepEditingBinding));
    public static string DiscardContextChanges => Get(nameof(DiscardContextChanges));
    public static string InheritedContextTemplate => Get(nameof(InheritedContextTemplate));
    /// <summary>
    /// nameof takes this exact spelling as the key. A resource entry spelled any other way is not
    /// found, and the read throws.
    /// </summary>
    public static string BindingIntentualMetadata => Get(nameof(BindingIntentualMetadata));
    public static string BindingUnsupportedBetaScope => Get(nameof(BindingUnsupportedBetaScope));
    public static string ResetBinding => Get(nameof(ResetBinding));
    public static string BindingConflict => Get(nameof(BindingConflict));
    public static string RehydrateDraft => Get(nameof(RehydrateDraft));
    public static string TestBindingValue => Get(nameof(TestBindingValue));
    public static string ReplacePublished => Get(nameof(ReplacePublished));
    public static string RollbackBinding => Get(nameof(RollbackBinding));
    public static string TaskActivation => Get(nameof(TaskActivation));

    public static string TaskGroupStatements => Get(nameof(TaskGroupStatements));
    public static string TaskGroupMoved => Get(nameof(TaskGroupMoved));
    public static string TaskGroupBalances => Get(nameof(TaskGroupBalances));
    public static string TaskGroupDocuments => Get(nameof(TaskGroupDocuments));
    public static string TaskGroupRates => Get(nameof(TaskGroupRates));
    /// <summary>
    /// If there is no satellite assembly at all for the current culture, the Reply entries, like
    /// every other, come from the neutral resources with no error. Only a key absent from the
    /// neutral table throws.
    /// </summary>
    public static string ReplySettings => Get(nameof(ReplySettings));
    public static string ReplyServices => Get(nameof(ReplyServices));
    public static string ReplyCatalogHint => Get(nameof(ReplyCatalogHint));
    public static string ReplyEnabled => Get(nameof(ReplyEnabled));
    public static string ReplyUnknown => Get(nameof(ReplyUnknown));
    public static string ReplyMenu => Get(nameof(ReplyMenu));
    public static string ReplyMaxDays => Get(nameof(ReplyMaxDays));
    public static string ReplySettingsHint => Get(nameof(ReplySettingsHint));
    public static string ReplySaveSettings => Get(nameof(ReplySaveSettings));
    public static string ReplyText => Get(nameof(ReplyText));
    public static string ReplyLiteralPreview => Get(nameof(ReplyLiteralPreview));
    public static string ReplyNotice => Get(nameof(ReplyNotice));
    public static string ReplyBinding => Get(nameof(ReplyBinding));
    public static string ReplyRecent => Get(nameof(ReplyRecent));
    public static string ReplySaveService => Get(nameof(ReplySaveService));
    public static string ReplyBindingOwn => Get(nameof(ReplyBindingOwn));

    /// <summary>
    /// The compiler requires property names to be unique in the class. With nameof keys, that also
    /// guarantees no two properties in this part share a key.
    /// </summary>
    public static string TaskDiscardHint => Get(nameof(TaskDiscardHint));

    public static string Time => Get(nameof(Time));

    /// <summary>
    /// The Rates-prefixed entries and the general labels after them supply text only. No numbers
    /// are parsed, rounded or formatted anywhere in this class.
    /// </summary>
    public static string RatesImport => Get(nameof(RatesImport));
    public static string RatesScope => Get(nameof(RatesScope));
    public static string RatesName => Get(nameof(RatesName));
    public static string RatesBuy => Get(nameof(RatesBuy));
    public static string RatesSell => Get(nameof(RatesSell));
    public static string RatesSelect => Get(nameof(RatesSelect));
    public static string RatesMutationHint => Get(nameof(RatesMutationHint));
    public static string RatesDelete => Get(nameof(RatesDelete));
    public static string RatesSource => Get(nameof(RatesSource));
    public static string RatesTarget => Get(nameof(RatesTarget));
    public static string RatesBranch => Get(nameof(RatesBranch));
    public static string RatesExchange => Get(nameof(RatesExchange));
    public static string RatesImportHint => Get(nameof(RatesImportHint));
    public static string RatesPreview => Get(nameof(RatesPreview));
    public static string RatesImportConfirm => Get(nameof(RatesImportConfirm));
    public static string RatesReviewStep => Get(nameof(RatesReviewStep));
    public static string RatesSelectStep => Get(nameof(RatesSelectStep));
    public static string PublishedExchangeRates => Get(nameof(PublishedExchangeRates));
    public static string SearchPlaceholder => Get(nameof(SearchPlaceholder));
    public static string Import => Get(nameof(Import));
    public static string Rollback => Get(nameof(Rollback));
    /// <summary>
    /// As simple names inside this class, Key and Value refer to these properties. Member access on
    /// other objects, such as the Key of a key-value pair, is not affected.
    /// </summary>
    public static string Key => Get(nameof(Key));
    public static string Value => Get(nameof(Value));
    public static string Edit => Get(nameof(Edit));
    public static string Delete => Get(nameof(Delete));
    public static string CreateRate => Get(nameof(CreateRate));
    public static string TestRateParsing => Get(nameof(TestRateParsing));
    public static string SubmitAcceptAndUse => Get(nameof(SubmitAcceptAndUse));
    public static string UseWithoutSave => Get(nameof(UseWithoutSave));
    public static string RatesImportTitle => Get(nameof(RatesImportTitle));
    public static string Currency => Get(nameof(Currency));
    public static string ObservedAt => Get(nameof(ObservedAt));
    public static string ImportTarget => Get(nameof(ImportTarget));

    /// <summary>
    /// AccountsScope through AccountBack are separate keys from the hand-keyed Account entries
    /// above. AccountsSearch and the general Search likewise do not share text.
    /// </summary>
    public static string AccountsScope => Get(nameof(AccountsScope));
    public static string AccountsAdd => Get(nameof(AccountsAdd));
    public static string AccountsDeleted => Get(nameof(AccountsDeleted));
    public static string AccountsActive => Get(nameof(AccountsActive));
    public static string AccountsSearch => Get(nameof(AccountsSearch));
    public static string AccountLocalNumber => Get(nameof(AccountLocalNumber));
    public static string AccountLocalName => Get(nameof(AccountLocalName));
    public static string AccountIdentity => Get(nameof(AccountIdentity));
    public static string AccountFinancialId => Get(nameof(AccountFinancialId));
    public static string AccountSourceKey => Get(nameof(AccountSourceKey));
    public static string AccountSourceIdentity => Get(nameof(AccountSourceIdentity));
    public static string AccountLocalId => Get(nameof(AccountLocalId));
    public static string AccountBindingRevision => Get(nameof(AccountBindingRevision));
    public static string AccountAdded => Get(nameof(AccountAdded));
    public static string AccountSourceReview => Get(nameof(AccountSourceReview));
    public static string AccountLocalFieldsHint => Get(nameof(AccountLocalFieldsHint));
    public static string AccountEnabledPhones => Get(nameof(AccountEnabledPhones));
    public static string AccountEnabledGroups => Get(nameof(AccountEnabledGroups));
    public static string AccountEnabledOperations => Get(nameof(AccountEnabledOperations));
    public static string AccountSave => Get(nameof(AccountSave));
    public static string AccountLegacy => Get(nameof(AccountLegacy));
    public static string AccountLifecycle => Get(nameof(AccountLifecycle));
    public static string AccountDelete => Get(nameof(AccountDelete));
    public static string AccountReadOnly => Get(nameof(AccountReadOnly));
    public static string AccountConflict => Get(nameof(AccountConflict));
    public static string AccountProfile => Get(nameof(AccountProfile));
    public static string AccountLoadedCount => Get(nameof(AccountLoadedCount));
    public static string AccountLegacyTitle => Get(nameof(AccountLegacyTitle));
    public static string AccountActiveSettings => Get(nameof(AccountActiveSettings));
    public static string AccountStatus => Get(nameof(AccountStatus));
    public static string AccountNeedsReview => Get(nameof(AccountNeedsReview));
    public static string AccountLastMessage => Get(nameof(AccountLastMessage));
    public static string AccountBack => Get(nameof(AccountBack));
    /// <summary>
    /// C2 is part of each key, so C2Save and Save, or C2Cancel and Cancel, are distinct entries. An
    /// entry named without the prefix does not satisfy these properties.
    /// </summary>
    public static string C2Summary => Get(nameof(C2Summary));
    public static string C2PhoneSaved => Get(nameof(C2PhoneSaved));
    public static string C2PhoneFailed => Get(nameof(C2PhoneFailed));
    public static string C2OperationSaved => Get(nameof(C2OperationSaved));
    public static string C2OperationFailed => Get(nameof(C2OperationFailed));
    public static string C2GroupSaved => Get(nameof(C2GroupSaved));
    public static string C2GroupFailed => Get(nameof(C2GroupFailed));
    public static string C2PhoneAdded => Get(nameof(C2PhoneAdded));
    public static string C2PhoneAddFailed => Get(nameof(C2PhoneAddFailed));
    public static string C2PhoneRemoved => Get(nameof(C2PhoneRemoved));
    public static string C2PhoneRemoveFailed => Get(nameof(C2PhoneRemoveFailed));
    public static string C2PhoneRemoveTitle => Get(nameof(C2PhoneRemoveTitle));
    public static string C2PhoneRemovePrompt => Get(nameof(C2PhoneRemovePrompt));
    public static string C2OperationAdded => Get(nameof(C2OperationAdded));
    public static string C2OperationAddFailed => Get(nameof(C2OperationAddFailed));
    public static string C2ChooseGroup => Get(nameof(C2ChooseGroup));
    public static string C2GroupAdded => Get(nameof(C2GroupAdded));
    public static string C2GroupAddFailed => Get(nameof(C2GroupAddFailed));
    public static string C2GroupRemoved => Get(nameof(C2GroupRemoved));
    public static string C2GroupRemoveFailed => Get(nameof(C2GroupRemoveFailed));
    public static string C2GroupRemoveTitle => Get(nameof(C2GroupRemoveTitle));
    public static string C2GroupRemovePrompt => Get(nameof(C2GroupRemovePrompt));
    public static string C2Draft => Get(nameof(C2Draft));
    public static string C2Private => Get(nameof(C2Private));
    public static string C2GroupOnly => Get(nameof(C2GroupOnly));
    public static string C2Both => Get(nameof(C2Both));
    public static string C2Phones => Get(nameof(C2Phones));
    public static string C2Operations => Get(nameof(C2Operations));
    public static string C2Groups => Get(nameof(C2Groups));
    public static string C2DailyEntry => Get(nameof(C2DailyEntry));
    public static string C2TransferOutgoing => Get(nameof(C2TransferOutgoing));
    public static string C2TransferDisbursed => Get(nameof(C2TransferDisbursed));
    public static string C2BindingUnavailable => Get(nameof(C2BindingUnavailable));
    public static string C2DailyTemplateHint => Get(nameof(C2DailyTemplateHint));
    public static string C2ReloadHint => Get(nameof(C2ReloadHint));
    public static string C2PhoneNew => Get(nameof(C2PhoneNew));
    public static string C2PhoneNumber => Get(nameof(C2PhoneNumber));
    public static string C2PhoneFixed => Get(nameof(C2PhoneFixed));
    public static string C2Primary => Get(nameof(C2Primary));
    public static string C2Enabled => Get(nameof(C2Enabled));
    public static string C2Selected => Get(nameof(C2Selected));
    public static string C2Save => Get(nameof(C2Save));
    public static string C2Revert => Get(nameof(C2Revert));
    public static string C2RemovePhone => Get(nameof(C2RemovePhone));
    public static string C2Reload => Get(nameof(C2Reload));
    public static string C2NoPhones => Get(nameof(C2NoPhones));
    public static string C2NoOperations => Get(nameof(C2NoOperations));
    public static string C2NoGroups => Get(nameof(C2NoGroups));
    public static string C2NewOperation => Get(nameof(C2NewOperation));
    public static string C2Operation => Get(nameof(C2Operation));
    public static string C2Balance => Get(nameof(C2Balance));
    public static string C2PhonePolicy => Get(nameof(C2PhonePolicy));
    public static string C2Destination => Get(nameof(C2Destination));
    public static string C2Content => Get(nameof(C2Content));
    public static string C2Format => Get(nameof(C2Format));
    public static string C2OperationBinding => Get(nameof(C2OperationBinding));
    public static string C2EditBinding => Get(nameof(C2EditBinding));
    public static string C2DailyRules => Get(nameof(C2DailyRules));
    public static string C2LinkGroup => Get(nameof(C2LinkGroup));
    public static string C2LinkEnabled => Get(nameof(C2LinkEnabled));
    public static string C2GroupStatus => Get(nameof(C2GroupStatus));
    public static string C2Unlink => Get(nameof(C2Unlink));
    public static string C2GroupHint => Get(nameof(C2GroupHint));
    public static string C2Add => Get(nameof(C2Add));
    public static string C2Cancel => Get(nameof(C2Cancel));
    public static string C2NoAvailableOperations => Get(nameof(C2NoAvailableOperations));
    public static string C2SettingConflict => Get(nameof(C2SettingConflict));
    public static string C2BindingIndependent => Get(nameof(C2BindingIndependent));
    public static string C2Lifecycle => Get(nameof(C2Lifecycle));

    /// <summary>
    /// The C3 entries are read at whatever UI culture is current at each read. A multi-step flow
    /// that reads a step title again after a culture change shows new text for that step, while
    /// text it read earlier stays as it was.
    /// </summary>
    public static string C3Title => Get(nameof(C3Title));
    public static string C3Intro => Get(nameof(C3Intro));
    public static string C3SourceStep => Get(nameof(C3SourceStep));
    public static string C3ReviewStep => Get(nameof(C3ReviewStep));
    public static string C3PhonesStep => Get(nameof(C3PhonesStep));
    public static string C3OperationsStep => Get(nameof(C3OperationsStep));
    public static string C3ResultStep => Get(nameof(C3ResultStep));
    public static string C3ProfileStep => Get(nameof(C3ProfileStep));
    public static string C3NothingSaved => Get(nameof(C3NothingSaved));
    public static string C3SavedSummary => Get(nameof(C3SavedSummary));
    public static string C3ReadFailed => Get(nameof(C3ReadFailed));
    public static string C3IdentityMismatch => Get(nameof(C3IdentityMismatch));
    public static string C3Unconfirmed => Get(nameof(C3Unconfirmed));
    public static string C3SourceSearch => Get(nameof(C3SourceSearch));
    public static string C3SourceHint => Get(nameof(C3SourceHint));
    public static string C3SourceName => Get(nameof(C3SourceName));
    public static string C3ReviewHint => Get(nameof(C3ReviewHint));
    public static string C3SaveAccount => Get(nameof(C3SaveAccount));
    public static string C3AccountEnabled => Get(nameof(C3AccountEnabled));
    public static string C3OpenExisting => Get(nameof(C3OpenExisting));
    public static string C3Restore => Get(nameof(C3Restore));
    public static string C3Reconcile => Get(nameof(C3Reconcile));
    public static string C3ContinueLater => Get(nameof(C3ContinueLater));
    public static string C3OpenProfile => Get(nameof(C3OpenProfile));
    public static string C3IndependentSaves => Get(nameof(C3IndependentSaves));
    public static string C3DraftHint => Get(nameof(C3DraftHint));
    public static string C3Empty => Get(nameof(C3Empty));
    public static string C3Denied => Get(nameof(C3Denied));
    public static string C3CloseDraft => Get(nameof(C3CloseDraft));
    public static string C3ResultHint => Get(nameof(C3ResultHint));
    public static string C3AccountsUpdated => Get(nameof(C3AccountsUpdated));
    public static string C3Next => Get(nameof(C3Next));
    public static string C3SourceNumber => Get(nameof(C3SourceNumber));
    public static string C3SourceAccountName => Get(nameof(C3SourceAccountName));
    public static string C3PhoneInvalid => Get(nameof(C3PhoneInvalid));
    public static string C3ValidationFailed => Get(nameof(C3ValidationFailed));
    public static string C3Restored => Get(nameof(C3Restored));

    /// <summary>
    /// The Life-prefixed properties run to seventy-two, down to LifeCountsTitle. None of them is
    /// computed or combined here; each is a single key read through Get.
    /// </summary>
    public static string LifeTitle => Get(nameof(LifeTitle));
    public static string LifeIntro => Get(nameof(LifeIntro));
    public static string LifeInputs => Get(nameof(LifeInputs));
    public static string LifeReview => Get(nameof(LifeReview));
    public static string LifeApplying => Get(nameof(LifeApplying));
    public static string LifeResult => Get(nameof(LifeResult));
    public static string LifeRecovery => Get(nameof(LifeRecovery));
    public static string LifeKeep => Get(nameof(LifeKeep));
    public static string LifeKeepHint => Get(nameof(LifeKeepHint));
    public static string LifeCancel => Get(nameof(LifeCancel));
    public static string LifeCancelHint => Get(nameof(LifeCancelHint));
    public static string LifePreserve => Get(nameof(LifePreserve));
    public static string LifePreserveHint => Get(nameof(LifePreserveHint));
    public static string LifeDisable => Get(nameof(LifeDisable));
    public static string LifeDisableHint => Get(nameof(LifeDisableHint));
    public static string LifeExpired => Get(nameof(LifeExpired));
    public static string LifeBlocked => Get(nameof(LifeBlocked));
    public static string LifeValid => Get(nameof(LifeValid));
    public static string LifeRecoverSame => Get(nameof(LifeRecoverSame));
    public static string LifeConfirm => Get(nameof(LifeConfirm));
    public static string LifeReplayed => Get(nameof(LifeReplayed));
    public static string LifeSucceeded => Get(nameof(LifeSucceeded));
    public static string LifeLeaveUnknown => Get(nameof(LifeLeaveUnknown));
    public static string LifeLeaveDraft => Get(nameof(LifeLeaveDraft));
    public static string LifeLeave => Get(nameof(LifeLeave));
    public static string LifeLoaded => Get(nameof(LifeLoaded));
    public static string LifeFrozen => Get(nameof(LifeFrozen));
    public static string LifeProvider => Get(nameof(LifeProvider));
    public static string LifeLeases => Get(nameof(LifeLeases));
    public static string LifeUnfrozen => Get(nameof(LifeUnfrozen));
    public static string LifeScheduled => Get(nameof(LifeScheduled));
    public static string LifeReplies => Get(nameof(LifeReplies));
    public static string LifeRefreshHint => Get(nameof(LifeRefreshHint));
    public static string LifeRelinkHint => Get(nameof(LifeRelinkHint));
    public static string LifeRestoreHint => Get(nameof(LifeRestoreHint));
    public static string LifeRemoveHint => Get(nameof(LifeRemoveHint));
    public static string LifeRestoreOperationHint => Get(nameof(LifeRestoreOperationHint));
    public static string LifeCopyHint => Get(nameof(LifeCopyHint));
    public static string LifeMoveHint => Get(nameof(LifeMoveHint));
    public static string LifeCurrent => Get(nameof(LifeCurrent));
    public static string LifeOperation => Get(nameof(LifeOperation));
    public static string LifeSearchSource => Get(nameof(LifeSearchSource));
    public static string LifeSearchTarget => Get(nameof(LifeSearchTarget));
    public static string LifeReason => Get(nameof(LifeReason));
    public static string LifePending => Get(nameof(LifePending));
    public static string LifeActivation => Get(nameof(LifeActivation));
    public static string LifePreview => Get(nameof(LifePreview));
    public static string LifeNoPreview => Get(nameof(LifeNoPreview));
    public static string LifeLocked => Get(nameof(LifeLocked));
    public static string LifeComparison => Get(nameof(LifeComparison));
    public static string LifeBefore => Get(nameof(LifeBefore));
    public static string LifeAfter => Get(nameof(LifeAfter));
    public static string LifeField => Get(nameof(LifeField));
    public static string LifeImpactDetails => Get(nameof(LifeImpactDetails));
    public static string LifeSource => Get(nameof(LifeSource));
    public static string LifeTarget => Get(nameof(LifeTarget));
    public static string LifeKind => Get(nameof(LifeKind));
    public static string LifeDestination => Get(nameof(LifeDestination));
    public static string LifeEligibility => Get(nameof(LifeEligibility));
    public static string LifeImpactHint => Get(nameof(LifeImpactHint));
    public static string LifeMoreSource => Get(nameof(LifeMoreSource));
    public static string LifeMoreTarget => Get(nameof(LifeMoreTarget));
    public static string LifeSettings => Get(nameof(LifeSettings));
    public static string LifeTechnical => Get(nameof(LifeTechnical));
    public static string LifeRequestId => Get(nameof(LifeRequestId));
    public static string LifePreviewId => Get(nameof(LifePreviewId));
    public static string LifeExpires => Get(nameof(LifeExpires));
    public static string LifeDenied => Get(nameof(LifeDenied));
    public static string LifeLoad => Get(nameof(LifeLoad));
    public static string LifeFinish => Get(nameof(LifeFinish));
    public static string LifeRestoreOperationEmpty => Get(nameof(LifeRestoreOperationEmpty));
    public static string LifeCountsTitle => Get(nameof(LifeCountsTitle));

    /// <summary>
    /// The G1 prefix does not change how lookup works. For example, reading G1PolicyAll under de-DE
    /// asks for G1PolicyAll at de-DE, then de, then the neutral table, and throws only if all three
    /// lack it.
    /// </summary>
    public static string G1Title => Get(nameof(G1Title));
    public static string G1Scope => Get(nameof(G1Scope));
    public static string G1Fetch => Get(nameof(G1Fetch));
    public static string G1Session => Get(nameof(G1Session));
    public static string G1Search => Get(nameof(G1Search));
    public static string G1Policy => Get(nameof(G1Policy));
    public static string G1PolicyAny => Get(nameof(G1PolicyAny));
    public static string G1PolicyOff => Get(nameof(G1PolicyOff));
    public static string G1PolicyAll => Get(nameof(G1PolicyAll));
    public static string G1PolicySelected => Get(nameof(G1PolicySelected));
    public static string G1NotConfigured => Get(nameof(G1NotConfigured));
    public static string G1Processing => Get(nameof(G1Processing));
    public static string G1Allow => Get(nameof(G1Allow));
    public static string G1ProviderMembers => Get(nameof(G1ProviderMembers));
    public static string G1Open => Get(nameof(G1Open));
    public static string G1SaveScope => Get(nameof(G1SaveScope));
    public static string G1LocalOptions => Get(nameof(G1LocalOptions));
    public static string G1ProviderId => Get(nameof(G1ProviderId));
    public static string G1LocalId => Get(nameof(G1LocalId));
    public static string G1NoAllow => Get(nameof(G1NoAllow));
    public static string G1Add => Get(nameof(G1Add));
    public static string G1Normalized => Get(nameof(G1Normalized));
    public static string G1Original => Get(nameof(G1Original));
    public static string G1Sync => Get(nameof(G1Sync));
    public static string G1Unlinked => Get(nameof(G1Unlinked));
    public static string G1LinksGap => Get(nameof(G1LinksGap));
    public static string G1Links => Get(nameof(G1Links));
    public static string G1LoadLinks => Get(nameof(G1LoadLinks));
    public static string G1Rules => Get(nameof(G1Rules));
    public static string G1Templates => Get(nameof(G1Templates));
    public static string G1NoLinks => Get(nameof(G1NoLinks));
    public static string G1MembersHint => Get(nameof(G1MembersHint));
    public static string G1NoParticipants => Get(nameof(G1NoParticipants));
    public static string G1ToAllow => Get(nameof(G1ToAllow));
    public static string G1Count => Get(nameof(G1Count));
    public static string G1NoGroups => Get(nameof(G1NoGroups));
    public static string G1NoMatches => Get(nameof(G1NoMatches));
    public static string G1AllowHint => Get(nameof(G1AllowHint));
    public static string G1Delete => Get(nameof(G1Delete));
    public static string G1LinkId => Get(nameof(G1LinkId));
    public static string G1DraftScope => Get(nameof(G1DraftScope));
    public static string G1BindingSource => Get(nameof(G1BindingSource));
    public static string G1NoTemplates => Get(nameof(G1NoTemplates));
    public static string G1NoLocal => Get(nameof(G1NoLocal));
    public static string G1LocalName => Get(nameof(G1LocalName));
    public static string G1CachedHint => Get(nameof(G1CachedHint));
    public static string G1Denied => Get(nameof(G1Denied));

    /// <summary>
    /// A GR07 entry missing from every level surfaces as the exception from Get, with the key in
    /// its message. For example, a missing GR07ReadFailed gives Missing replacement UI text:
    /// GR07ReadFailed.
    /// </summary>
    public static string GR07ReadFailed => Get(nameof(GR07ReadFailed));
    public static string GR07WriteUnknown => Get(nameof(GR07WriteUnknown));
    public static string GR07UnlinkPrompt => Get(nameof(GR07UnlinkPrompt));
    public static string GR07AlreadyLinked => Get(nameof(GR07AlreadyLinked));
    public static string GR07Hint => Get(nameof(GR07Hint));
    public static string GR07LinkAccount => Get(nameof(GR07LinkAccount));
    public static string GR07AccountSearch => Get(nameof(GR07AccountSearch));
    public static string GR07AccountDisabled => Get(nameof(GR07AccountDisabled));
    public static string GR07AccountStatus => Get(nameof(GR07AccountStatus));
    public static string GR07NoAccess => Get(nameof(GR07NoAccess));
    public static string GR07GroupDisabled => Get(nameof(GR07GroupDisabled));
    public static string GR07ReloadRow => Get(nameof(GR07ReloadRow));
    public static string GR07CountFailed => Get(nameof(GR07CountFailed));

    /// <summary>
    /// Like the other prefixed groups, the GR08 keys carry their prefix in full. A resource entry
    /// without GR08 in its name will not match any of them.
    /// </summary>
    public static string GR08AccountMissing => Get(nameof(GR08AccountMissing));
    public static string GR08AccountReadFailed => Get(nameof(GR08AccountReadFailed));
    public static string GR08SourcesHeader => Get(nameof(GR08SourcesHeader));
    public static string GR08NoSources => Get(nameof(GR08NoSources));
    public static string GR08SourcesUnavailable => Get(nameof(GR08SourcesUnavailable));
    public static string GR08SourceChanged => Get(nameof(GR08SourceChanged));
    public static string GR08SourceDisabled => Get(nameof(GR08SourceDisabled));
    public static string GR08Belritra => Get(nameof(GR08Belritra));
    public static string GR08SavedTemplate => Get(nameof(GR08SavedTemplate));
    /// <summary>
    /// This is the last property. A string added after it needs only a property in the same
    /// one-line form and a matching entry in the neutral resources. Satellite entries are optional,
    /// since lookup falls back to the neutral text.
    /// </summary>
    public static string GR08EditSource => Get(nameof(GR08EditSource));
}
