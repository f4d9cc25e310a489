/*
 * Backs the outbound messages screen. It pages outbound rows from the read store, loads details
 * for the selected row, and marks rows reviewed or reopens them. It also cancels a queued message,
 * exports a masked CSV, queues template copies, and composes manual or template sends. Rows enter
 * Messages through LoadFirstPageAsync and LoadMoreAsync, which use keyset paging, and most write
 * actions finish by reloading the first page. Each command takes the authorization policy plus an
 * operation, and its CanExecute reads shared busy flags (IsLoading, IsReviewBusy, IsManualSending,
 * _composerLoading), so flag setters re-raise CanExecuteChanged. Pending manual sends and template
 * copies keep their request id across failed attempts, so a retry finishes the same request
 * instead of creating another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// One instance owns list, details, review, cancel, export, copy and composer state for the screen.
/// Every property notification also re-notifies composer state through OnPropertyChanged.
/// </summary>
public sealed class MessagesViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rows requested per page. A page that comes back with exactly this many rows sets HasMore.
    /// For example, 200 matching rows take two full pages and then a third request that returns
    /// nothing.
    /// </summary>
    private const int PageSize = 100;
    private readonly IMessageReadStore _store;
    /// <summary>
    /// Optional. When null, ManualSessions stays empty, so no manual or template send can be
    /// enabled.
    /// </summary>
    private readonly IWhatsAppProviderSessionClient? _sessionClient;
    /// <summary>
    /// Used only when _outboundOperations is null. It sends the trimmed text to the first parsed
    /// recipient right away instead of queuing it.
    /// </summary>
    private readonly IWhatsAppProviderTextSender? _diagnosticDirectSender;
    /// <summary>
    /// Durable queue. When null, template sending, cancel and export are unavailable, and manual
    /// sends fall back to the diagnostic sender.
    /// </summary>
    private readonly IOutboundOperationsStore? _outboundOperations;
    private readonly string _operatorName;
    private readonly ILogger<MessagesViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly IMessageAttentionStore? _attentionStore;
    /// <summary>
    /// Starts on the All value. This instance is separate from the All entry in
    /// AttentionFilterOptions, but it carries the same Value.
    /// </summary>
    private MessageAttentionFilterOption _selectedAttentionFilter = new(MessageAttentionFilter.All, "كل الرسائل");
    private string _reviewNote = string.Empty;
    private readonly ManualResendUseCase? _manualResend;
    private bool _templateMode = true;
    private bool _composerLoading;
    private bool _isLoading;
    private bool _isDetailsLoading;
    /// <summary>
    /// Generation counter for details loads. Each load and each selection change bumps it, and
    /// async completions compare their captured value to drop stale results.
    /// </summary>
    private long _detailsRequestVersion;
    /// <summary>
    /// Set only after a page loads successfully. It gates IsEmpty and lets EnsureLoadedAsync skip
    /// later calls.
    /// </summary>
    private bool _hasLoaded;
    private bool _isManualSending;
    /// <summary>
    /// Starts true so the first LoadMoreAsync call is not skipped.
    /// </summary>
    private bool _hasMore = true;
    private bool _manualIsGroup;
    private bool _manualSendAsSticker;
    private bool _manualSendAsVCard;
    private string? _errorMessage;
    private string? _detailsErrorMessage;
    private string? _manualSendStatus;
    private string? _manualSendError;
    /// <summary>
    /// Keyset cursor: the Id of the last row of the previous page. Null means the next read starts
    /// from the first page.
    /// </summary>
    private long? _beforeMessageId;
    private MessageRowViewModel? _selectedMessage;
    private MessageDetailsViewModel? _details;
    private ProviderWhatsAppSession? _selectedManualSession;
    private string _manualRecipient = "";
    private string _manualText = "";
    private string _manualVCardName = "";
    private string _manualVCardNumber = "";
    private string _manualVCardWelcome = "";
    private string _cancelReason = "إلغاء تشغيلي بطلب المستخدم";
    private PendingTemplateCopy? _pendingCopy;
    /// <summary>
    /// True from the moment a copy is confirmed until the save resolves. While true,
    /// CancelTemplateCopy refuses, so an unconfirmed copy cannot be dropped and recreated under a
    /// new ActionId.
    /// </summary>
    private bool _copyAttempted;
    private bool _isCreatingCopy;
    /// <summary>
    /// Command built on the first durable send attempt. It is cleared only after the enqueue
    /// returns, so a failed attempt leaves it here and the next send resubmits it unchanged with
    /// the same Guid. While it is set, draft editing is locked.
    /// </summary>
    private EnqueueManualCampaignCommand? _pendingManual;
    private string _filterRecipient = "";
    private string _filterOperation = "";
    private string _filterAccount = "";
    private DateTime? _filterFromDate;
    private DateTime? _filterToDate;
    private MessageStateFilterOption? _selectedStateFilter;
    private string? _manualAttachmentPath;
    /// <summary>
    /// Whole file content read when the file is chosen. SendManualAsync clones it into the command.
    /// </summary>
    private byte[]? _manualAttachmentBytes;
    public ObservableCollection<MessageRowViewModel> Messages { get; } = [];
    public ObservableCollection<MessageRowViewModel> SelectedMessages { get; } = [];
    public ObservableCollection<MessageAttentionFilterOption> AttentionFilterOptions { get; } =
    [
        new(MessageAttentionFilter.All, "كل الرسائل"),
        new(MessageAttentionFilter.Open, "تحتاج متابعة"),
        new(MessageAttentionFilter.Reviewed, "تمت المراجعة")
    ];
    /// <summary>
    /// Changing the filter does not reload. The value is read on the next LoadFirstPageAsync or
    /// LoadMoreAsync.
    /// </summary>
    public MessageAttentionFilterOption SelectedAttentionFilter
    {
        get => _selectedAttentionFilter;
        set
        {
            _selectedAttentionFilter = value;
            OnPropertyChanged();
        }
    }
    public string ReviewNote
    {
        get => _reviewNote;
        set { _reviewNote = value; OnPropertyChanged(); }
    }
    public bool IsReviewBusy { get; private set; }
    public string? ReviewStatus { get; private set; }
    public string? ReviewError { get; private set; }
    public AsyncRelayCommand MarkReviewedCommand { get; }
    public AsyncRelayCommand ReopenAttentionCommand { get; }
    public event EventHandler? AttentionChanged;

    /// <summary>
    /// Multi-selection takes priority over the single SelectedMessage. With neither, the result is
    /// empty and no review command can run.
    /// </summary>
    private IEnumerable<MessageRowViewModel> ReviewSelection() =>
        SelectedMessages.Count > 0
            ? SelectedMessages
            : SelectedMessage is null
                ? Array.Empty<MessageRowViewModel>()
                : new[] { SelectedMessage };

    /// <summary>
    /// True only if at least one selected row has attention state that differs from the target.
    /// Rows whose Attention is null never count.
    /// </summary>
    private bool CanSetSelectedReview(bool reviewed) =>
        _attentionStore is not null && !IsReviewBusy && !IsLoading && !IsDetailsLoading && !IsManualSending
        && ReviewSelection().Any(row => row.Attention is { } state && state.IsReviewed != reviewed);

    /// <summary>
    /// Checks authorization itself as well as through the command wrapper, so direct callers are
    /// gated too. It rebuilds the change list from the current selection, saves, then reloads so
    /// rows carry fresh attention data.
    /// </summary>
    public async Task SetSelectedReviewAsync(bool reviewed, CancellationToken ct)
    {
        var readAuthorisation = _authorization.Authorize(OperationalOperation.SendMessages);
        if (!readAuthorisation.Allowed)
        {
            DenyReview(readAuthorisation);
            return;
        }
        if (!CanSetSelectedReview(reviewed)) return;
        ReviewError = null;
        ReviewStatus = null;
        // A whitespace-only note becomes null. Any other note is trimmed before the 500-character
        // check.
        var note = string.IsNullOrWhiteSpace(ReviewNote) ? null : ReviewNote.Trim();
        if (note?.Length > 500) { ReviewError = "ملاحظة المراجعة يجب ألا تتجاوز 500 حرف."; NotifyReview(); return; }
        // Keeps one change per message Id. Each change carries the StateChangedUtc, AttemptCount
        // and ReviewVersion read at load time. The store reports rows it did not change in
        // result.Skipped.
        var changes = ReviewSelection()
            .Where(row => row.Attention is { } state && state.IsReviewed != reviewed)
            .GroupBy(row => row.Id)
            .Select(group => group.First())
            .Select(row => new MessageAttentionChange(row.Id, row.Attention!.StateChangedUtc, row.Attention.AttemptCount, row.Attention.ReviewVersion))
            .ToArray();
        // Nothing is saved when more than 500 distinct rows qualify. For example, 501 qualifying
        // rows produce only this error.
        if (changes.Length > 500) { ReviewError = "يمكن مراجعة 500 رسالة كحد أقصى في المرة الواحدة."; NotifyReview(); return; }
        IsReviewBusy = true;
        NotifyReview();
        try
        {
            // ConfigureAwait(true) resumes on the UI context, so the bound properties set after
            // the await are updated on the UI thread.
            var result = await _attentionStore!.SetReviewAsync(changes, reviewed, _operatorName, note!, ct).ConfigureAwait(true);
            ReviewStatus = reviewed
                ? string.Format("تمت مراجعة {0} رسالة.", result.Changed)
                : string.Format("أُعيد فتح تنبيه {0} رسالة.", result.Changed);
            if (result.Skipped > 0) ReviewStatus += string.Format(" تم تجاوز {0} رسالة لتغيّر حالتها أو مراجعتها؛ حُدّثت القائمة.", result.Skipped);
            // Reloads even when some rows were skipped, so their new state shows. The reload also
            // clears the selection.
            await LoadFirstPageAsync(ct).ConfigureAwait(true);
            // Raised only when the store actually changed at least one row.
            if (result.Changed > 0) AttentionChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            ReviewError = "تعذر تأكيد حفظ المراجعة. حدّث القائمة وتحقق من حالة الرسائل قبل المحاولة مرة أخرى.";
            _logger.LogWarning("Message attention review save unconfirmed. Code {ErrorCode}", "MESSAGE_REVIEW_SAVE_UNCONFIRMED");
        }
        finally { IsReviewBusy = false; NotifyReview(); }
    }
    /// <summary>
    /// ReviewError has a private auto setter with no notification, so the change is raised by hand
    /// here.
    /// </summary>
    private void DenyReview(OperationalAuthorizationDecision decision)
    {
        ReviewError = DesktopUiFailureReporter.AuthorizationDenied(
            _logger,
            OperationalOperation.SendMessages,
            decision)
            .DisplayText;
        OnPropertyChanged(nameof(ReviewError));
    }
    private void RaiseReviewCommands()
    {
        MarkReviewedCommand.RaiseCanExecuteChanged();
        ReopenAttentionCommand.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// The review busy flag also disables refresh, apply-filters and load-more, so those commands
    /// are re-evaluated here as well.
    /// </summary>
    private void NotifyReview()
    {
        OnPropertyChanged(nameof(IsReviewBusy));
        OnPropertyChanged(nameof(ReviewStatus));
        OnPropertyChanged(nameof(ReviewError));
        RaiseReviewCommands();
        RefreshCommand.RaiseCanExecuteChanged();
        ApplyFiltersCommand.RaiseCanExecuteChanged();
        LoadMoreCommand.RaiseCanExecuteChanged();
    }
    public AsyncRelayCommand? ComposerSendCommand { get; private set; }
    public AsyncRelayCommand? RefreshComposerCommand { get; private set; }
    /// <summary>
    /// Asks the policy on every read, so the result follows authorization changes without a cached
    /// value.
    /// </summary>
    public bool CanOpenComposer => !ComposerBusy && _authorization
        .Authorize(OperationalOperation.SendMessages).Allowed;
    public bool HasTemplates => TemplateSend is not null;
    /// <summary>
    /// True while composer options load, while a manual send runs, or while the template view model
    /// reports busy.
    /// </summary>
    public bool ComposerBusy => _composerLoading || IsManualSending || (TemplateSend?.IsBusy ?? false);
    /// <summary>
    /// True while a manual command or a template action awaits retry. Editing stays locked until it
    /// is retried successfully or abandoned.
    /// </summary>
    public bool HasPendingComposerAction => _pendingManual is not null || (TemplateSend?.HasPendingAction ?? false);
    public bool CanEditComposer => !ComposerBusy && !HasPendingComposerAction;
    public bool HasDurableComposerQueue => _outboundOperations is not null;
    public bool CanAccessComposer => _authorization.Authorize(OperationalOperation.SendMessages).Allowed;
    public EnqueueManualCampaignResult? LastComposerResult { get; private set; }
    public AsyncRelayCommand? AbandonComposerCommand { get; private set; }
    /// <summary>
    /// Reads false whenever there is no TemplateSend, whatever _templateMode holds. The setter is
    /// ignored while busy or pending, so the mode cannot switch in the middle of a retry.
    /// </summary>
    public bool IsTemplateMode { get => _templateMode && HasTemplates; set { if (!CanEditComposer || _templateMode == value) return; _templateMode = value; NotifyComposer(); } }
    /// <summary>
    /// Setting this to false does nothing. Switching back to template mode goes through
    /// IsTemplateMode.
    /// </summary>
    public bool IsPlainMode { get => !IsTemplateMode; set { if (value) IsTemplateMode = false; } }
    public string ComposerSendLabel => HasPendingComposerAction ? "إعادة المحاولة" : "إرسال";
    public string? ComposerStatus => IsTemplateMode ? TemplateSend?.Status : ManualSendStatus;
    /// <summary>
    /// In template mode the first non-null error wins: the template error, then the account data
    /// error, then the manual send error.
    /// </summary>
    public string? ComposerError => IsTemplateMode ? TemplateSend?.Error ?? TemplateSend?.AccountData?.Error ?? ManualSendError : ManualSendError;
    /// <summary>
    /// Checks run in order and the first unmet condition gives the hint. An empty string means
    /// ready to send. For example, with a session chosen and recipient "12345", ParseTargets finds
    /// no 7–15 digit number, so the recipient hint shows.
    /// </summary>
    public string ComposerHint
    {
        get
        {
            var access = _authorization.Authorize(OperationalOperation.SendMessages);
            if (!access.Allowed) return access.UserMessage;
            if (_composerLoading) return "جارٍ تحميل خيارات الإرسال…";
            if (HasPendingComposerAction) return "أعد المحاولة لاستكمال نفس الرسالة.";
            if (ComposerBusy) return "جارٍ تجهيز الطلب…";
            if (SelectedManualSession is null) return "اختر جلسة WhatsApp من الخيارات الإضافية.";
            if (ParseTargets(ManualRecipient, ManualIsGroup).Count == 0) return "أدخل رقم المستلم مع رمز الدولة.";
            if (!IsTemplateMode) return CanSendManual() ? "" : "أدخل نص الرسالة أو اختر ملفًا، وتحقق من اتصال الجلسة.";
            if (TemplateSend!.Outputs.Count == 0) return "اختر القالب المطلوب.";
            var data = TemplateSend.AccountData;
            if (data is null) return "";
            if (data.SelectedAccount is null) return "اختر الحساب.";
            if (data.NeedsReference && data.SelectedOperation is null) return "اختر العملية من القائمة أو ابحث برقمها.";
            if (data.IsLoading) return "جارٍ قراءة بيانات القالب…";
            if (data.Prepared is null) return string.IsNullOrEmpty(ComposerStatus) ? data.Error ?? "أكمل بيانات الحساب والفترة المطلوبة." : "غيّر الاختيار لإعداد رسالة أخرى.";
            return "";
        }
    }
    /// <summary>
    /// Mirrors the hint checks. A pending action allows a retry without re-checking the draft,
    /// because the stored command or template action is resent as it is.
    /// </summary>
    private bool CanSendComposer()
    {
        if (ComposerBusy) return false;
        if (!IsTemplateMode && _pendingManual is not null) return true;
        if (IsTemplateMode && TemplateSend!.HasPendingAction) return true;
        if (SelectedManualSession is null || ParseTargets(ManualRecipient, ManualIsGroup).Count == 0) return false;
        // Template mode needs at least one output, plus either no account data or prepared account
        // data that is not still loading.
        return IsTemplateMode
            ? TemplateSend!.Outputs.Count > 0 && (TemplateSend.AccountData is null || TemplateSend.AccountData.Prepared is not null && !TemplateSend.AccountData.IsLoading)
            : CanSendManual();
    }
    /// <summary>
    /// Runs last in the constructor because it needs TemplateSend. It subscribes to TemplateSend,
    /// its AccountData and policy changes so composer state refreshes when any of them change.
    /// </summary>
    private void InitializeComposerCommands()
    {
        // Drops the pending manual command and the template's pending action. The next send then
        // builds a fresh request with a new id.
        AbandonComposerCommand = new(() => { _pendingManual = null; TemplateSend?.Abandon(); ManualSendError = null; LastComposerResult = null; NotifyComposer(); return Task.CompletedTask; }, () => HasPendingComposerAction && !ComposerBusy, _authorization, OperationalOperation.SendMessages, DenyWrite);
        // NotifyComposer runs after either send path so the label, hint and pending state update
        // once it finishes.
        ComposerSendCommand = new(async () => { if (IsTemplateMode) await QueueTemplateAsync(); else await SendManualAsync(CancellationToken.None); NotifyComposer(); }, CanSendComposer, _authorization, OperationalOperation.SendMessages, DenyWrite);
        RefreshComposerCommand = new(() => LoadComposerAsync(true, CancellationToken.None), () => CanEditComposer, _authorization, OperationalOperation.SendMessages, DenyWrite);
        if (TemplateSend is not null)
        {
            TemplateSend.PropertyChanged += (_, _) => NotifyComposer();
            if (TemplateSend.AccountData is not null) TemplateSend.AccountData.PropertyChanged += (_, _) => NotifyComposer();
        }
        _authorization.Changed += (_, _) => NotifyComposer();
    }
    public Task InitializeComposerAsync(CancellationToken ct = default) => LoadComposerAsync(false, ct);
    /// <summary>
    /// Returns quietly while the composer is busy or pending. Sessions reload on refresh or when
    /// the list is empty, template data reloads only on refresh, and InitializeAsync runs each
    /// time. The finally clears the loading flag even when a load throws, and the exception still
    /// propagates.
    /// </summary>
    private async Task LoadComposerAsync(bool refresh, CancellationToken ct)
    {
        if (!CanEditComposer) return;
        var access = _authorization.Authorize(OperationalOperation.SendMessages);
        if (!access.Allowed) { DenyWrite(access); return; }
        _composerLoading = true; NotifyComposer();
        try
        {
            if (refresh || ManualSessions.Count == 0) await LoadManualSessionsAsync(ct);
            if (TemplateSend is not null)
            {
                if (refresh)
                {
                    await TemplateSend.LoadAsync(ct);
                    if (TemplateSend.AccountData is not null) await TemplateSend.AccountData.LoadAccountsAsync(false, ct);
                }
                await TemplateSend.InitializeAsync(ct);
            }
        }
        finally
        {
            _composerLoading = false; NotifyComposer();
        }
    }
    /// <summary>
    /// Calls PropertyChanged directly rather than OnPropertyChanged. OnPropertyChanged itself calls
    /// NotifyComposer, so going through it would recurse.
    /// </summary>
    private void NotifyComposer()
    {
        foreach (var name in new[] {
            nameof(CanOpenComposer), nameof(IsTemplateMode), nameof(IsPlainMode), nameof(ComposerBusy),
            nameof(CanEditComposer), nameof(ComposerSendLabel), nameof(ComposerHint), nameof(ComposerStatus),
            nameof(ComposerError), nameof(HasPendingComposerAction), nameof(LastComposerResult),
            nameof(CanAccessComposer) })
            PropertyChanged?.Invoke(this, new(name));
        ComposerSendCommand?.RaiseCanExecuteChanged(); RefreshComposerCommand?.RaiseCanExecuteChanged(); AbandonComposerCommand?.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Minimal wiring: no sessions, no senders and no queue, so only read-side features work.
    /// </summary>
    public MessagesViewModel(IMessageReadStore store) : this(store, null, null) { }
    public MessagesViewModel(IMessageReadStore store, IWhatsAppProviderSessionClient? sessionClient, IWhatsAppProviderTextSender? diagnosticDirectSender)
        : this(store, sessionClient, diagnosticDirectSender, null, "DesktopOperator") { }

    /// <summary>
    /// Each optional dependency turns on a feature when supplied. A null logger becomes NullLogger
    /// and a null policy becomes the permissive policy instance.
    /// </summary>
    public MessagesViewModel(
        IMessageReadStore store,
        IWhatsAppProviderSessionClient? sessionClient,
        IWhatsAppProviderTextSender? diagnosticDirectSender,
        IOutboundOperationsStore? outboundOperations,
        string operatorName,
        ILogger<MessagesViewModel>? logger = null,
        IIncomingMessageReadStore? incomingStore = null,
        IOperationalAuthorizationPolicy? authorization = null,
        IProviderTemplateClient? templateClient = null,
        ManualResendUseCase? manualResend = null,
        IAccountReadStore? accounts = null,
        IManualTemplateDataPreparer? templateDataPreparer = null,
        IMessageAttentionStore? attentionStore = null)
    {
        _store = store;
        _sessionClient = sessionClient;
        _diagnosticDirectSender = diagnosticDirectSender;
        _outboundOperations = outboundOperations;
        _manualResend = manualResend;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<MessagesViewModel>.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _attentionStore = attentionStore;
        MarkReviewedCommand = new AsyncRelayCommand(() => SetSelectedReviewAsync(true, CancellationToken.None),
            () => CanSetSelectedReview(true), _authorization, OperationalOperation.SendMessages, DenyReview);
        ReopenAttentionCommand = new AsyncRelayCommand(() => SetSelectedReviewAsync(false, CancellationToken.None),
            () => CanSetSelectedReview(false), _authorization, OperationalOperation.SendMessages, DenyReview);
        // Adding or removing selected rows changes what ReviewSelection returns, so the review
        // commands are re-evaluated.
        SelectedMessages.CollectionChanged += (_, _) => RaiseReviewCommands();
        BeginTemplateCopyCommand = new(() => { BeginTemplateCopy(); return Task.CompletedTask; },
            CanBeginTemplateCopy, _authorization, OperationalOperation.SendMessages, DenyWrite);
        ConfirmTemplateCopyCommand = new(() => ConfirmTemplateCopyAsync(CancellationToken.None),
            () => HasPendingCopy && !_isCreatingCopy, _authorization, OperationalOperation.SendMessages, DenyWrite);
        // Built without the authorization policy, so cancelling a copy prompt needs no permission.
        // It is disabled once a confirm has been attempted.
        CancelTemplateCopyCommand = new(() => { CancelTemplateCopy(); return Task.CompletedTask; }, () => HasPendingCopy && !_isCreatingCopy && !_copyAttempted);
        // Template sending exists only when both a template client and the durable queue are
        // supplied.
        TemplateSend = templateClient is null || outboundOperations is null ? null : new(templateClient, outboundOperations, _authorization, accounts, templateDataPreparer);
        // Enabled when there is no manual send pending or running and the template side is idle.
        // It also needs either a template action awaiting retry or a chosen session.
        QueueTemplateCommand = new(QueueTemplateAsync, () => _pendingManual is null && !IsManualSending && TemplateSend is { IsBusy: false } && (TemplateSend.HasPendingAction || SelectedManualSession is not null), _authorization, OperationalOperation.SendMessages, DenyWrite);
        if (TemplateSend is not null) TemplateSend.PropertyChanged += (_, _) => QueueTemplateCommand.RaiseCanExecuteChanged();
        Incoming = new IncomingMessagesViewModel(incomingStore, _logger, _authorization);
        // A blank operator name falls back to the default. Any other value is trimmed before use
        // in audit calls.
        _operatorName = string.IsNullOrWhiteSpace(operatorName) ? "DesktopOperator" : operatorName.Trim();
        // The first entry carries a null value, meaning every state. After it comes one entry per
        // enum value, labelled by StateLabel.
        StateFilterOptions = new ObservableCollection<MessageStateFilterOption>(
            new[] { new MessageStateFilterOption(null, "كل الحالات") }.Concat(
                Enum.GetValues(typeof(OutboundMessageState))
                    .Cast<OutboundMessageState>()
                    .Select(x => new MessageStateFilterOption(x, StateLabel(x)))));
        _selectedStateFilter = StateFilterOptions[0];
        // The refresh, load-more, details and apply-filters commands check ViewOutboundMessages
        // and report denials through DenyRead. Write commands, export included, check SendMessages
        // and use DenyWrite.
        RefreshCommand = new AsyncRelayCommand(() => RefreshOutboxAsync(CancellationToken.None),
            () => !IsLoading && !IsReviewBusy, _authorization, OperationalOperation.ViewOutboundMessages, DenyRead);
        LoadMoreCommand = new AsyncRelayCommand(() => LoadMoreAsync(CancellationToken.None),
            () => !IsLoading && !IsReviewBusy && HasMore, _authorization, OperationalOperation.ViewOutboundMessages, DenyRead);
        LoadSelectedDetailsCommand = new AsyncRelayCommand(() => LoadSelectedDetailsAsync(CancellationToken.None),
            () => SelectedMessage is not null && !IsDetailsLoading, _authorization, OperationalOperation.ViewOutboundMessages, DenyRead);
        SendManualCommand = new AsyncRelayCommand(() => SendManualAsync(CancellationToken.None), CanSendManual,
            _authorization, OperationalOperation.SendMessages, DenyWrite);
        SelectManualFileCommand = new AsyncRelayCommand(SelectManualFileAsync, () => CanEditManualDraft,
            _authorization, OperationalOperation.SendMessages, DenyWrite);
        ClearManualFileCommand = new AsyncRelayCommand(ClearManualFileAsync,
            () => CanEditManualDraft && _manualAttachmentBytes is not null,
            _authorization, OperationalOperation.SendMessages, DenyWrite);
        CancelSelectedCommand = new AsyncRelayCommand(() => CancelSelectedAsync(CancellationToken.None),
            CanCancelSelected, _authorization, OperationalOperation.SendMessages, DenyWrite);
        ApplyFiltersCommand = new AsyncRelayCommand(() => LoadFirstPageAsync(CancellationToken.None),
            () => !IsLoading && !IsReviewBusy, _authorization, OperationalOperation.ViewOutboundMessages, DenyRead);
        ExportRedactedCommand = new AsyncRelayCommand(ExportRedactedAsync,
            () => !IsLoading && Messages.Count > 0 && _outboundOperations is not null, _authorization,
            OperationalOperation.SendMessages, DenyWrite);
        InitializeComposerCommands();
    }
    /// <summary>
    /// Assigning the same reference does nothing. A different row resets details, which also
    /// invalidates any details load still running.
    /// </summary>
    public MessageRowViewModel? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            if (ReferenceEquals(_selectedMessage, value)) return;
            _selectedMessage = value;
            ResetDetails();
            OnPropertyChanged();
            RaiseCommands();
        }
    }
    public MessageDetailsViewModel? Details { get => _details; private set { _details = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDetails)); } }
    public bool HasDetails => Details is not null;
    public ObservableCollection<ProviderWhatsAppSession> ManualSessions { get; } = [];
    public IncomingMessagesViewModel Incoming { get; }
    public TemplateSendViewModel? TemplateSend { get; }
    public AsyncRelayCommand QueueTemplateCommand { get; }
    public AsyncRelayCommand BeginTemplateCopyCommand { get; }
    public AsyncRelayCommand ConfirmTemplateCopyCommand { get; }
    public AsyncRelayCommand CancelTemplateCopyCommand { get; }
    public bool HasPendingCopy => _pendingCopy is not null;
    public string? CopyConfirmation => _pendingCopy?.Confirmation;
    public string? CopyError { get; private set; }
    public string? CopyStatus { get; private set; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadMoreCommand { get; }
    public AsyncRelayCommand LoadSelectedDetailsCommand { get; }

    /// <summary>
    /// Bumping the version makes an in-flight LoadSelectedDetailsAsync discard its result.
    /// unchecked lets the counter wrap instead of throwing at long.MaxValue.
    /// </summary>
    private void ResetDetails()
    {
        unchecked { _detailsRequestVersion++; }
        IsDetailsLoading = false;
        Details = null;
        DetailsErrorMessage = null;
    }
    public AsyncRelayCommand SendManualCommand { get; }
    public AsyncRelayCommand SelectManualFileCommand { get; }
    public AsyncRelayCommand ClearManualFileCommand { get; }
    public AsyncRelayCommand CancelSelectedCommand { get; }
    public AsyncRelayCommand ApplyFiltersCommand { get; }
    public AsyncRelayCommand ExportRedactedCommand { get; }
    public ObservableCollection<MessageStateFilterOption> StateFilterOptions { get; }
    /// <summary>
    /// Also raises IsEmpty and every command's CanExecute, because both depend on this flag.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            _isLoading = value;
            OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty));
            RaiseCommands();
        }
    }
    /// <summary>
    /// Stays false until a load has succeeded, so an empty list before the first load or after a
    /// failed first load does not show the empty state.
    /// </summary>
    public bool IsEmpty => _hasLoaded && !IsLoading && Messages.Count == 0;
    public bool HasMore { get => _hasMore; private set { _hasMore = value; OnPropertyChanged(); LoadMoreCommand.RaiseCanExecuteChanged(); } }
    public bool IsDetailsLoading
    {
        get => _isDetailsLoading;
        private set
        {
            _isDetailsLoading = value;
            OnPropertyChanged();
            LoadSelectedDetailsCommand.RaiseCanExecuteChanged();
            RaiseReviewCommands();
        }
    }
    public string? ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnPropertyChanged(); } }
    public string? DetailsErrorMessage { get => _detailsErrorMessage; private set { _detailsErrorMessage = value; OnPropertyChanged(); } }
    public DateTime? LastLoadedLocal { get; private set; }
    /// <summary>
    /// Ignored while the draft is locked by a running send, a pending retry or missing send
    /// permission.
    /// </summary>
    public ProviderWhatsAppSession? SelectedManualSession
    {
        get => _selectedManualSession;
        set
        {
            if (!CanEditManualDraft) return;
            _selectedManualSession = value;
            OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged();
            QueueTemplateCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// The draft setters share one rule: they are ignored while the draft is locked, and null is
    /// stored as an empty string.
    /// </summary>
    public string ManualRecipient { get => _manualRecipient; set { if (!CanEditManualDraft) return; _manualRecipient = value ?? ""; OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged(); } }
    public string ManualText { get => _manualText; set { if (!CanEditManualDraft) return; _manualText = value ?? ""; OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged(); } }
    public bool ManualIsGroup { get => _manualIsGroup; set { if (!CanEditManualDraft) return; _manualIsGroup = value; OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// Sticker and vCard are mutually exclusive. Turning one on turns the other off and raises its
    /// notification.
    /// </summary>
    public bool ManualSendAsSticker
    {
        get => _manualSendAsSticker;
        set
        {
            if (!CanEditManualDraft) return;
            _manualSendAsSticker = value;
            if (value && _manualSendAsVCard) { _manualSendAsVCard = false; OnPropertyChanged(nameof(ManualSendAsVCard)); }
            OnPropertyChanged();
            SendManualCommand.RaiseCanExecuteChanged();
        }
    }
    public bool ManualSendAsVCard
    {
        get => _manualSendAsVCard;
        set
        {
            if (!CanEditManualDraft) return;
            _manualSendAsVCard = value;
            if (value && _manualSendAsSticker) { _manualSendAsSticker = false; OnPropertyChanged(nameof(ManualSendAsSticker)); }
            OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged();
        }
    }
    public string ManualVCardName { get => _manualVCardName; set { if (!CanEditManualDraft) return; _manualVCardName = value ?? ""; OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged(); } }
    public string ManualVCardNumber { get => _manualVCardNumber; set { if (!CanEditManualDraft) return; _manualVCardNumber = value ?? ""; OnPropertyChanged(); SendManualCommand.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// The welcome text is optional for a valid vCard, so send availability is not re-evaluated.
    /// </summary>
    public string ManualVCardWelcome { get => _manualVCardWelcome; set { if (!CanEditManualDraft) return; _manualVCardWelcome = value ?? ""; OnPropertyChanged(); } }
    public bool IsManualSending { get => _isManualSending; private set { _isManualSending = value; OnPropertyChanged(); RaiseCommands(); } }
    public string? ManualSendStatus { get => _manualSendStatus; private set { _manualSendStatus = value; OnPropertyChanged(); } }
    public string? ManualSendError { get => _manualSendError; private set { _manualSendError = value; OnPropertyChanged(); } }
    /// <summary>
    /// Shows only the file name, never the full path.
    /// </summary>
    public string ManualAttachmentLabel => string.IsNullOrWhiteSpace(_manualAttachmentPath) ? "لا يوجد ملف مرفق" : Path.GetFileName(_manualAttachmentPath);
    /// <summary>
    /// A blank reason disables the cancel command.
    /// </summary>
    public string CancelReason { get => _cancelReason; set { _cancelReason = value ?? ""; OnPropertyChanged(); CancelSelectedCommand.RaiseCanExecuteChanged(); } }
    /// <summary>
    /// The filter setters do not reload. ApplyFiltersCommand reads them on the next first-page
    /// load.
    /// </summary>
    public string FilterRecipient { get => _filterRecipient; set { _filterRecipient = value ?? ""; OnPropertyChanged(); } }
    public string FilterOperation { get => _filterOperation; set { _filterOperation = value ?? ""; OnPropertyChanged(); } }
    public string FilterAccount { get => _filterAccount; set { _filterAccount = value ?? ""; OnPropertyChanged(); } }
    public DateTime? FilterFromDate { get => _filterFromDate; set { _filterFromDate = value; OnPropertyChanged(); } }
    public DateTime? FilterToDate { get => _filterToDate; set { _filterToDate = value; OnPropertyChanged(); } }
    public MessageStateFilterOption? SelectedStateFilter { get => _selectedStateFilter; set { _selectedStateFilter = value; OnPropertyChanged(); } }

    /// <summary>
    /// Loads only until a load succeeds. After a failed first load _hasLoaded stays false, so the
    /// next call tries again.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct = default)
    {
        if (!_hasLoaded) await RefreshOutboxAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Runs the message list first, then the sessions, one after the other.
    /// </summary>
    private async Task RefreshOutboxAsync(CancellationToken ct)
    {
        await LoadFirstPageAsync(ct).ConfigureAwait(true);
        await LoadManualSessionsAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Keeps the previous choice when that session still exists. Otherwise it picks the first
    /// WORKING session with a phone number, and failing that, the first session.
    /// </summary>
    private async Task LoadManualSessionsAsync(CancellationToken ct)
    {
        var previousId = SelectedManualSession?.Id;
        ManualSessions.Clear(); SelectedManualSession = null;
        if (_sessionClient is null) return;
        try
        {
            foreach (var session in await _sessionClient.GetSessionsAsync(ct).ConfigureAwait(true)) ManualSessions.Add(session);
            SelectedManualSession = ManualSessions.FirstOrDefault(x => x.Id == previousId)
                ?? ManualSessions.FirstOrDefault(x => x.Status.Equals("WORKING", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.PhoneNumber))
                ?? ManualSessions.FirstOrDefault();
        }
        catch (Exception ex) { ManualSendError = "تعذر تحميل جلسات WhatsApp للإرسال اليدوي."; LogFailure(ex, "LoadManualSessions"); }
    }

    /// <summary>
    /// With the durable queue, text, an attachment or a valid vCard is enough, and the session must
    /// have a phone number. With only the diagnostic sender, text is required. It is always blocked
    /// while a template send is busy or pending.
    /// </summary>
    private bool CanSendManual() => !IsManualSending
        && (_outboundOperations is not null || _diagnosticDirectSender is not null)
        && TemplateSend?.IsBusy != true
        && TemplateSend?.HasPendingAction != true
        && (!ManualSendAsVCard || HasValidVCard())
        && SelectedManualSession is not null
        && !string.IsNullOrWhiteSpace(ManualRecipient)
        && (_outboundOperations is not null
            ? !string.IsNullOrWhiteSpace(ManualText) || _manualAttachmentBytes is not null || HasValidVCard()
            : !string.IsNullOrWhiteSpace(ManualText))
        && (_outboundOperations is null || !string.IsNullOrWhiteSpace(SelectedManualSession.PhoneNumber));

    /// <summary>
    /// False whenever vCard mode is off, so inside CanSendManual it only helps in vCard mode. The
    /// number must normalize to 7–15 digits.
    /// </summary>
    private bool HasValidVCard() => ManualSendAsVCard && !string.IsNullOrWhiteSpace(ManualVCardName) && TryNormalizeRecipient(ManualVCardNumber, out _);

    private async Task SendManualAsync(CancellationToken ct)
    {
        if (!CanSendManual() || SelectedManualSession is null || ct.IsCancellationRequested) return;
        ManualSendError = null; ManualSendStatus = null;
        var recipients = ParseTargets(ManualRecipient, ManualIsGroup);
        // Entries that fail to parse are dropped without notice. The error appears only when none
        // are left.
        if (recipients.Count == 0) { ManualSendError = ManualIsGroup ? "أدخل معرّف مجموعة واحدًا أو أكثر، كل قيمة في سطر." : "أدخل رقمًا دوليًا صحيحًا أو أكثر، كل رقم في سطر."; return; }
        IsManualSending = true;
        try
        {
            if (_outboundOperations is not null)
            {
                string? phone = null;
                // The number was already validated by CanSendManual. This call only fills phone
                // with the normalized digits.
                if (ManualSendAsVCard) TryNormalizeRecipient(ManualVCardNumber, out phone);
                // A vCard takes precedence over a chosen file and carries empty content. A file
                // becomes a sticker or a generic file depending on ManualSendAsSticker.
                ManualOutboundAttachment? attachment = ManualSendAsVCard
                    ? new(ManualAttachmentKind.VCard, "contact.vcf", "text/vcard", [], ManualVCardName.Trim(), phone, string.IsNullOrWhiteSpace(ManualVCardWelcome) ? null : ManualVCardWelcome.Trim())
                    : _manualAttachmentBytes is not null && _manualAttachmentPath is not null
                        ? new(ManualSendAsSticker ? ManualAttachmentKind.Sticker : ManualAttachmentKind.File, Path.GetFileName(_manualAttachmentPath), InferContentType(_manualAttachmentPath), _manualAttachmentBytes)
                        : null;
                // ??= reuses the stored command on a retry, so the draft is not re-read. The
                // attachment bytes are cloned so the command keeps its own copy.
                _pendingManual ??= new(
                    Guid.NewGuid(),
                    recipients.Count == 1 ? "رسالة يدوية" : "حملة يدوية",
                    _operatorName,
                    $"{SelectedManualSession.Id}",
                    string.IsNullOrWhiteSpace(ManualText) ? null : ManualText.Trim(),
                    Array.AsReadOnly(recipients.ToArray()),
                    attachment is null ? null : attachment with { Content = (byte[])attachment.Content.Clone() });
                LastComposerResult = null;
                var result = await _outboundOperations.EnqueueManualCampaignAsync(_pendingManual, ct).ConfigureAwait(true);
                // Cleared only after the enqueue returns. A throw leaves the command stored so the
                // next attempt resubmits the same Guid.
                _pendingManual = null;
                LastComposerResult = result;
                ManualSendStatus = string.Format(ReplacementText.ManualMessagesQueued, result.InsertedMessages, result.OutboundCampaignId);
                _logger.LogInformation(DesktopLogEvents.ManualSendQueued, "Desktop manual send was queued durably. OutboundCampaignId={OutboundCampaignId} InsertedMessageCount={InsertedMessageCount} WasReplay={WasReplay}", result.OutboundCampaignId, result.InsertedMessages, result.WasReplay);
                // Clears text and attachment but keeps recipients, the group flag and the session
                // for the next message.
                ResetConfirmedManualDraft();
                await LoadFirstPageAsync(ct).ConfigureAwait(true);
                return;
            }
            // The diagnostic path sends text to the first parsed recipient only, with no
            // attachment, under a fresh correlation id.
            if (_diagnosticDirectSender is not null)
            {
                var recipient = recipients[0];
                var result = await _diagnosticDirectSender.SendTextAsync(new(SelectedManualSession.Id.ToString("D"), recipient.RecipientType == RecipientType.Group ? ProviderRecipientKind.Group : ProviderRecipientKind.Private, recipient.RecipientAddress, ManualText.Trim(), $"diagnostic-manual-{Guid.NewGuid():N}"), ct).ConfigureAwait(true);
                ManualSendStatus = result.Success ? "نجح الإرسال التشخيصي المباشر." : null;
                // The provider code is shown only if it passes SafeFailureCode. Otherwise the
                // classification name is shown.
                if (!result.Success) ManualSendError = $"فشل الإرسال التشخيصي ({SafeFailureCode(result.ErrorCode, result.Classification.ToString())}).";
            }
        }
        catch (Exception ex)
        {
            // The message depends on whether a stored command exists. If one does, the user is
            // told to retry the same request.
            ManualSendError = _pendingManual is not null ? "لم تتأكد نتيجة الحفظ. أعد المحاولة لاستكمال الطلب نفسه دون إنشاء طلب جديد." : ReplacementText.QueueInsertFailed;
            LogFailure(ex, "QueueManualSend");
        }
        finally { IsManualSending = false; }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. A cancelled dialog or an oversized file
    /// leaves any previous attachment in place.
    /// </summary>
    private Task SelectManualFileAsync()
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = ReplacementText.ChooseSendFile, Filter = "الملفات المدعومة|*.png;*.jpg;*.jpeg;*.pdf;*.webp;*.gif;*.txt;*.doc;*.docx;*.xls;*.xlsx;*.zip|كل الملفات|*.*", CheckFileExists = true };
            if (dialog.ShowDialog() != true) return Task.CompletedTask;
            var info = new FileInfo(dialog.FileName);
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes. A file one byte larger is rejected
            // before it is read.
            if (info.Length > 10L * 1024 * 1024) { ManualSendError = "حجم الملف يتجاوز 10 MB."; return Task.CompletedTask; }
            _manualAttachmentPath = dialog.FileName; _manualAttachmentBytes = File.ReadAllBytes(dialog.FileName); ManualSendError = null; OnPropertyChanged(nameof(ManualAttachmentLabel)); RaiseCommands();
        }
        catch (Exception ex) { ManualSendError = "تعذر قراءة الملف المحدد. تحقق من صلاحية الوصول ثم حاول مرة أخرى."; LogFailure(ex, "SelectManualAttachment"); }
        return Task.CompletedTask;
    }

    private Task ClearManualFileAsync()
    {
        ClearManualFile();
        return Task.CompletedTask;
    }

    private void ClearManualFile()
    {
        // Also turns the sticker option off, since a sticker needs a file.
        _manualAttachmentPath = null; _manualAttachmentBytes = null; ManualSendAsSticker = false; OnPropertyChanged(nameof(ManualAttachmentLabel)); RaiseCommands();
    }

    /// <summary>
    /// Needs the durable queue, a selected row the row reports as cancellable, no list load running
    /// and a non-blank reason.
    /// </summary>
    private bool CanCancelSelected() => _outboundOperations is not null && SelectedMessage is not null && !IsLoading && SelectedMessage.CanCancel && !string.IsNullOrWhiteSpace(CancelReason);

    private async Task CancelSelectedAsync(CancellationToken ct)
    {
        if (!CanCancelSelected() || SelectedMessage is null) return;
        var messageId = SelectedMessage.Id;
        ManualSendError = null;
        try
        {
            var cancelled = await _outboundOperations!.CancelAsync(messageId, _operatorName, CancelReason.Trim(), ct).ConfigureAwait(true);
            // A false result means the store did not cancel the message. The list reloads either
            // way so the row shows its real state.
            ManualSendStatus = cancelled ? $"تم إلغاء الرسالة {messageId} وتسجيل العملية في سجل التدقيق." : "لم تُلغَ الرسالة؛ ربما انتقلت إلى الإرسال أو انتهت بالفعل.";
            await LoadFirstPageAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { ManualSendError = "تعذر إلغاء الرسالة. أعد تحميل حالتها ثم حاول مرة أخرى."; LogFailure(ex, "CancelOutboundMessage"); }
    }

    /// <summary>
    /// Splits on CR, LF, semicolon and comma. Group ids are kept as trimmed text up to 250
    /// characters, and phone numbers are normalized with invalid ones dropped. Duplicates are
    /// removed case-insensitively, keeping the first. For example, "+1 (555) 123-4567, 15551234567"
    /// gives one target, 15551234567.
    /// </summary>
    private static IReadOnlyList<ManualOutboundTarget> ParseTargets(string value, bool isGroup)
    {
        var targets = new List<ManualOutboundTarget>();
        foreach (var raw in value.Split(['\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var text = raw.Trim();
            if (isGroup) { if (text.Length is > 0 and <= 250) targets.Add(new(RecipientType.Group, text, null)); continue; }
            if (TryNormalizeRecipient(text, out var phone)) targets.Add(new(RecipientType.PrivatePhone, phone!, null));
        }
        return targets.GroupBy(x => x.RecipientAddress, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToArray();
    }

    /// <summary>
    /// Strips "+", spaces, hyphens and parentheses, then requires 7–15 characters that char.IsDigit
    /// accepts. That method also accepts other Unicode decimal digits. recipient is assigned even
    /// when the check fails.
    /// </summary>
    private static bool TryNormalizeRecipient(string value, out string? recipient)
    {
        recipient = value.Trim();
        foreach (var item in new[] { "+", " ", "-", "(", ")" })
            recipient = TextCompat.Replace(recipient, item, "", StringComparison.Ordinal);
        return recipient.Length is >= 7 and <= 15 && recipient.All(char.IsDigit);
    }

    /// <summary>
    /// Maps by lowercased extension. Anything unlisted, including the Office formats the dialog
    /// offers, becomes application/octet-stream.
    /// </summary>
    private static string InferContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif", ".pdf" => "application/pdf", ".txt" => "text/plain", ".zip" => "application/zip", _ => "application/octet-stream" };

    /// <summary>
    /// Exports only the rows already loaded in Messages, not every row matching the filters. The
    /// file is written with a UTF-8 byte order mark before the export is recorded. The audit entry
    /// holds the row count, the state filter and whether recipient and account filters were set,
    /// not their values.
    /// </summary>
    private async Task ExportRedactedAsync()
    {
        ManualSendError = null;
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = ReplacementText.ExportMessagesTitle, Filter = "CSV UTF-8|*.csv", FileName = $"cyrilia-messages-{DateTime.Now:yyyyMMdd-HHmm}.csv" };
            if (dialog.ShowDialog() != true) return;
            File.WriteAllText(dialog.FileName, BuildRedactedExport(Messages), new UTF8Encoding(true));
            await _outboundOperations!.RecordRedactedExportAsync(_operatorName, Messages.Count, $"State={SelectedStateFilter!.Value?.ToString() ?? "All"};HasRecipientFilter={!string.IsNullOrWhiteSpace(FilterRecipient)};HasAccountFilter={!string.IsNullOrWhiteSpace(FilterAccount)}", CancellationToken.None).ConfigureAwait(true);
            ManualSendStatus = string.Format(ReplacementText.MessagesExported, Messages.Count);
        }
        catch (Exception ex) { ManualSendError = "تعذر تصدير سجل الرسائل. تحقق من مسار الحفظ وصلاحية الوصول ثم حاول مرة أخرى."; LogFailure(ex, "ExportRedactedMessages"); }
    }

    /// <summary>
    /// Each row keeps its Id, the last four characters of the recipient behind a "••••" prefix, the
    /// operation, state label, attempt count and the round-trip ("O") creation time. For example, a
    /// recipient "966501234567" becomes "••••4567", and recipients of four characters or fewer
    /// become just "••••". Lines are joined with Environment.NewLine, with no trailing newline.
    /// </summary>
    public static string BuildRedactedExport(IEnumerable<MessageRowViewModel> messages)
    {
        var lines = new List<string> { "Id,RecipientMasked,Operation,State,Attempts,CreatedLocal" };
        lines.AddRange(messages.Select(x => string.Join(",", x.Id, Csv("••••" + (x.Recipient.Length > 4 ? x.Recipient.Substring(x.Recipient.Length - 4) : "")), Csv(x.Operation), Csv(x.StateLabel), x.AttemptCount, x.CreatedLocal.ToString("O"))));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Always quotes the value, doubles inner quotes and treats null as empty. For example, ab"c
    /// becomes "ab""c".
    /// </summary>
    private static string Csv(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Resets the cursor and sets HasMore back to true so LoadMoreAsync does not return early. It
    /// also clears both selections and the details before loading.
    /// </summary>
    public async Task LoadFirstPageAsync(CancellationToken ct)
    {
        _beforeMessageId = null;
        HasMore = true;
        Messages.Clear();
        SelectedMessages.Clear();
        SelectedMessage = null;
        Details = null;
        await LoadMoreAsync(ct).ConfigureAwait(true);
    }

    private sealed record PendingTemplateCopy(
        Guid ActionId,
        long OriginalId,
        string Recipient,
        string Confirmation);

    /// <summary>
    /// Copying is offered only for a saved template row (Id above zero) while no copy prompt, save
    /// or list load is active.
    /// </summary>
    private bool CanBeginTemplateCopy() => _manualResend is not null
        && !HasPendingCopy
        && !_isCreatingCopy
        && !IsLoading
        && SelectedMessage is { Id: > 0, IsTemplate: true };

    /// <summary>
    /// Each prompt gets a new ActionId. Sent, Failed and Cancelled count as settled states. Any
    /// other state produces a warning that the recipient may receive two messages.
    /// </summary>
    public void BeginTemplateCopy()
    {
        if (!CanBeginTemplateCopy() || !AuthorizeTemplateCopy()) return;
        var message = SelectedMessage!;
        var resultNote = message.State is
            OutboundMessageState.Sent or OutboundMessageState.Failed or OutboundMessageState.Cancelled
            ? "سيتم إرسال نسخة إضافية بنفس القالب والبيانات والمستلم."
            : "نتيجة الرسالة الأصلية غير محسومة؛ قد تصل نسختين إلى المستلم. راجع حالتها قبل تأكيد نسخة إضافية.";
        _pendingCopy = new(Guid.NewGuid(), message.Id, message.Recipient,
            $"إنشاء نسخة جديدة من الرسالة رقم {message.Id} إلى {message.Recipient}؟ {resultNote}");
        _copyAttempted = false;
        CopyError = null;
        CopyStatus = null;
        NotifyTemplateCopy();
    }

    /// <summary>
    /// Refused while a save runs or after a confirm attempt, so an unconfirmed copy keeps its
    /// ActionId.
    /// </summary>
    public void CancelTemplateCopy()
    {
        if (_isCreatingCopy || _copyAttempted) return;
        _pendingCopy = null; CopyError = null; NotifyTemplateCopy();
    }

    /// <summary>
    /// Reuses the stored ActionId on every retry. A deleted account clears the prompt because
    /// retrying cannot succeed. Any other failure keeps the prompt and _copyAttempted, so the only
    /// way forward is to confirm again.
    /// </summary>
    public async Task ConfirmTemplateCopyAsync(CancellationToken ct)
    {
        if (_isCreatingCopy || _pendingCopy is null || _manualResend is null || !AuthorizeTemplateCopy()) return;
        var pending = _pendingCopy; _isCreatingCopy = true; _copyAttempted = true; CopyError = null; NotifyTemplateCopy();
        try
        {
            var id = await _manualResend.ExecuteAsync(pending.ActionId, pending.OriginalId, pending.Recipient, ct).ConfigureAwait(true);
            _pendingCopy = null; _copyAttempted = false; CopyStatus = string.Format(ReplacementText.CopiedMessageQueued, id);
            await LoadFirstPageAsync(ct).ConfigureAwait(true);
        }
        catch (AccountDeletedException)
        {
            _pendingCopy = null; _copyAttempted = false;
            CopyError = "تم حذف حساب العميل؛ لم تُنشأ نسخة جديدة. الرسالة الأصلية وسجلها محفوظان.";
        }
        catch (Exception)
        {
            CopyError = "لم يتأكد حفظ النسخة. أعد التأكيد لاستكمال نفس الطلب دون إنشاء نسخة إضافية. لا تغلق الشاشة حتى تتأكد النتيجة.";
            _logger.LogWarning("Template copy save unconfirmed. Code {ErrorCode}", "TEMPLATE_COPY_SAVE_UNCONFIRMED");
        }
        finally { _isCreatingCopy = false; NotifyTemplateCopy(); }
    }

    /// <summary>
    /// Shows the policy's user message in CopyError when denied, so the copy prompt displays the
    /// reason.
    /// </summary>
    private bool AuthorizeTemplateCopy()
    {
        var decision = _authorization.Authorize(OperationalOperation.SendMessages);
        if (decision.Allowed) return true;
        CopyError = decision.UserMessage; NotifyTemplateCopy(); return false;
    }
    private void NotifyTemplateCopy()
    {
        foreach (var name in new[] { nameof(HasPendingCopy), nameof(CopyConfirmation), nameof(CopyError), nameof(CopyStatus) })
            OnPropertyChanged(name);
        BeginTemplateCopyCommand.RaiseCanExecuteChanged();
        ConfirmTemplateCopyCommand.RaiseCanExecuteChanged();
        CancelTemplateCopyCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Does nothing while a manual send is pending or running. A missing session is passed as an
    /// empty id, and a null result means nothing was queued, so no reload follows.
    /// </summary>
    private async Task QueueTemplateAsync()
    {
        if (TemplateSend is null || _pendingManual is not null || IsManualSending) return;
        var targets = ParseTargets(ManualRecipient, ManualIsGroup);
        var result = await TemplateSend.QueueAsync(SelectedManualSession?.Id.ToString("D") ?? "", targets, _operatorName, CancellationToken.None);
        if (result is null) return;
        LastComposerResult = result;
        await LoadFirstPageAsync(CancellationToken.None);
    }

    /// <summary>
    /// Returns early when a load is running or no rows remain. A full page moves the cursor to the
    /// last Id and keeps HasMore true.
    /// </summary>
    public async Task LoadMoreAsync(CancellationToken ct)
    {
        if (IsLoading || !HasMore) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // The From date is converted from the start of that local day to UTC. The To date
            // becomes an exclusive bound at the start of the next local day, so that whole day is
            // included.
            DateTime? from = FilterFromDate?.Date.ToUniversalTime();
            DateTime? toExclusive = FilterToDate?.Date.AddDays(1).ToUniversalTime();
            var result = await _store.ReadPageAsync(new MessagePageRequest(PageSize, _beforeMessageId,
                SelectedStateFilter!.Value, FilterRecipient, FilterOperation, FilterAccount,
                from, toExclusive, SelectedAttentionFilter.Value), ct).ConfigureAwait(true);
            foreach (var item in result) Messages.Add(new MessageRowViewModel(item));
            if (result.Count > 0) _beforeMessageId = result[result.Count - 1].Id;
            HasMore = result.Count == PageSize;
            LastLoadedLocal = DateTime.Now;
            OnPropertyChanged(nameof(LastLoadedLocal));
            _hasLoaded = true;
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception ex)
        {
            ErrorMessage = ReplacementText.OutboxLoadFailed;
            LogFailure(ex, "LoadMessages");
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Captures the row Id and a new version before awaiting. A result is applied only if no newer
    /// request or selection change happened meanwhile, and only the current request clears the
    /// loading flag.
    /// </summary>
    public async Task LoadSelectedDetailsAsync(CancellationToken ct = default)
    {
        if (SelectedMessage is null) return;
        var messageAuthorisation = _authorization.Authorize(OperationalOperation.ViewOutboundMessages);
        if (!messageAuthorisation.Allowed) { DenyRead(messageAuthorisation); return; }
        var id = SelectedMessage.Id;
        var requestVersion = unchecked(++_detailsRequestVersion);
        IsDetailsLoading = true;
        Details = null;
        DetailsErrorMessage = null;
        try
        {
            var details = await _store.ReadDetailsAsync(id, ct).ConfigureAwait(true);
            if (requestVersion != _detailsRequestVersion || SelectedMessage?.Id != id) return;
            Details = details is null ? null : new MessageDetailsViewModel(details);
            if (details is null)
                DetailsErrorMessage = ReplacementText.MessageMissing;
        }
        catch (Exception ex)
        {
            if (requestVersion != _detailsRequestVersion) return;
            Details = null;
            DetailsErrorMessage = "تعذر تحميل تفاصيل الرسالة ومحاولات الإرسال.";
            LogFailure(ex, "LoadMessageDetails");
        }
        finally
        {
            if (requestVersion == _detailsRequestVersion)
                IsDetailsLoading = false;
        }
    }

    /// <summary>
    /// Re-evaluates every command whose CanExecute reads loading, sending, selection or attachment
    /// state.
    /// </summary>
    private void RaiseCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        LoadMoreCommand.RaiseCanExecuteChanged();
        LoadSelectedDetailsCommand.RaiseCanExecuteChanged();
        SendManualCommand.RaiseCanExecuteChanged();
        SelectManualFileCommand.RaiseCanExecuteChanged();
        ClearManualFileCommand.RaiseCanExecuteChanged();
        CancelSelectedCommand.RaiseCanExecuteChanged();
        ApplyFiltersCommand.RaiseCanExecuteChanged();
        ExportRedactedCommand.RaiseCanExecuteChanged();
        BeginTemplateCopyCommand.RaiseCanExecuteChanged();
        RaiseReviewCommands();
    }

    /// <summary>
    /// Maps the operation name to a fixed error code, with unknown names falling back to the
    /// details-load code. The message already set for that area is passed as the fallback text. The
    /// reporter's display text is then written back to the same property: details, list or manual
    /// send.
    /// </summary>
    private void LogFailure(Exception exception, string operation)
    {
        var isDetails = operation == "LoadMessageDetails";
        var isList = operation == "LoadMessages";
        var fallbackMessage = isDetails ? DetailsErrorMessage : isList ? ErrorMessage : ManualSendError;
        var errorCode = operation switch
        {
            "LoadManualSessions" => "MANUAL_SESSIONS_LOAD_FAILED",
            "QueueManualSend" => "MANUAL_SEND_QUEUE_FAILED",
            "SelectManualAttachment" => "MANUAL_ATTACHMENT_READ_FAILED",
            "CancelOutboundMessage" => "OUTBOUND_CANCEL_FAILED",
            "ExportRedactedMessages" => "MESSAGES_EXPORT_FAILED",
            "LoadMessages" => "OUTBOUND_MESSAGES_LOAD_FAILED",
            _ => "OUTBOUND_MESSAGE_DETAILS_LOAD_FAILED"
        };
        var displayText = DesktopUiFailureReporter.Capture(
            _logger,
            exception,
            operation,
            errorCode,
            fallbackMessage ?? "تعذر تنفيذ عملية الرسائل.",
            "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
        if (isDetails) DetailsErrorMessage = displayText;
        else if (isList) ErrorMessage = displayText;
        else ManualSendError = displayText;
    }

    /// <summary>
    /// List and details read denials appear in ErrorMessage.
    /// </summary>
    private void DenyRead(OperationalAuthorizationDecision decision)
    {
        ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(
            _logger,
            OperationalOperation.ViewOutboundMessages,
            decision).DisplayText;
    }

    /// <summary>
    /// Denials for manual send, file, cancel, export, copy and composer appear in ManualSendError.
    /// </summary>
    private void DenyWrite(OperationalAuthorizationDecision decision)
    {
        ManualSendError = DesktopUiFailureReporter.AuthorizationDenied(
            _logger,
            OperationalOperation.SendMessages,
            decision).DisplayText;
    }

    /// <summary>
    /// Shows the trimmed provider code only when it has at most 32 characters, all letters, digits,
    /// '-', '.' or '_'. Otherwise it returns the fallback. For example, "rate-limit" is shown, but
    /// "bad code" is replaced.
    /// </summary>
    private static string SafeFailureCode(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value)
            || value.Trim() is var code
            && (code.Length > 32 || !code.All(x => char.IsLetterOrDigit(x) || x is '-' or '.' or '_'))
                ? fallback
                : code;

    /// <summary>
    /// Values without a case fall back to the enum name. DeadLetter and NeedsAttention share one
    /// label.
    /// </summary>
    private static string StateLabel(OutboundMessageState state) => state switch
    {
        OutboundMessageState.Pending => "قيد الانتظار",
        OutboundMessageState.Claimed => "محجوزة",
        OutboundMessageState.Preparing => "قيد التجهيز",
        OutboundMessageState.Sending => "جارٍ الإرسال",
        OutboundMessageState.Sent => "تم الإرسال",
        OutboundMessageState.RetryScheduled => "إعادة محاولة",
        OutboundMessageState.Failed => "فشل",
        OutboundMessageState.DeadLetter => "تحتاج تدخل",
        OutboundMessageState.Cancelled => "ملغاة",
        OutboundMessageState.AwaitingProvider => "بانتظار Belritra",
        OutboundMessageState.NeedsAttention => "تحتاج تدخل",
        _ => state.ToString()
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raising ManualAttachmentLabel also bumps ManualAttachmentVersion. Every notification then
    /// runs NotifyComposer, so any property change refreshes composer state.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null) { if (name == nameof(ManualAttachmentLabel)) ManualAttachmentVersion++; PropertyChanged?.Invoke(this, new(name)); NotifyComposer(); }
    /// <summary>
    /// Counts attachment label notifications. It raises no change notification of its own.
    /// </summary>
    public long ManualAttachmentVersion { get; private set; }
    /// <summary>
    /// Uses the same precedence as SendManualAsync: vCard first, then a sticker or file when one
    /// has been read.
    /// </summary>
    public ManualAttachmentKind? ComposerAttachmentKind => ManualSendAsVCard
        ? ManualAttachmentKind.VCard
        : _manualAttachmentBytes is not null && _manualAttachmentPath is not null
            ? (ManualSendAsSticker ? ManualAttachmentKind.Sticker : ManualAttachmentKind.File)
            : null;
    /// <summary>
    /// While a manual command is pending, shows that command's targets rather than the current
    /// recipient text.
    /// </summary>
    public IReadOnlyList<ManualOutboundTarget> ComposerTargets => _pendingManual?.Targets ?? ParseTargets(ManualRecipient, ManualIsGroup);
    private bool CanEditManualDraft => !IsManualSending && !HasPendingComposerAction && CanAccessComposer;

    /// <summary>
    /// Writes the fields directly because this runs inside SendManualAsync while IsManualSending is
    /// true, when the draft setters would ignore the assignment. Recipients, the group flag and the
    /// session stay as they are.
    /// </summary>
    private void ResetConfirmedManualDraft()
    {
        _manualText = "";
        _manualAttachmentPath = null;
        _manualAttachmentBytes = null;
        _manualSendAsSticker = false;
        _manualSendAsVCard = false;
        _manualVCardName = "";
        _manualVCardNumber = "";
        _manualVCardWelcome = "";
        foreach (var property in new[] {
            nameof(ManualText), nameof(ManualAttachmentLabel), nameof(ManualSendAsSticker),
            nameof(ManualSendAsVCard), nameof(ManualVCardName), nameof(ManualVCardNumber),
            nameof(ManualVCardWelcome) })
            OnPropertyChanged(property);
    }
}
