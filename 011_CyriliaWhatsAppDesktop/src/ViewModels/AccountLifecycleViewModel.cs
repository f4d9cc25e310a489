/*
 * Drives the account lifecycle dialog, where the operator picks an action, searches for a source
 * or target account when the action needs one, previews the change, and then applies it.
 * PreviewAsync loads details through InitializeAsync if needed, then ApplyAsync sends the same
 * request with the preview id. Every async run goes through ExecuteAsync, which lets one run at a
 * time, checks the ManageAccounts permission and turns exceptions into messages. The shared
 * counter _selectionVersion is captured at the start of each run, and results are dropped when it
 * has moved on. Any edit to the inputs calls Invalidate, so Apply only works against the preview
 * built from the current inputs.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.ViewModels
{
    public sealed class AccountLifecycleViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly AccountListItem _account;
        private readonly IAccountReadStore _accounts;
        private readonly IExchangeAccountCatalogReader _source;
        private readonly AccountLifecycleService _lifecycle;
        private readonly AccountOperationLifecycleService _operations;
        private readonly AccountLifecycleReviewService _review;
        /// <summary>
        /// Paging positions in the impact review list. Each offset grows by the number of rows a
        /// page returns, and it is reset to zero by Invalidate.
        /// </summary>
        private int _sourceImpactOffset;
        private int _targetImpactOffset;
        /// <summary>
        /// True when the last page for that side came back full (50 rows), which enables the
        /// matching "more" command.
        /// </summary>
        private bool _moreSourceImpact;
        private bool _moreTargetImpact;
        private string _operationSettingsSummary = string.Empty;
        private readonly IOperationalAuthorizationPolicy _authorization;
        private readonly string _operatorName;
        private readonly ILogger<AccountLifecycleViewModel> _logger;
        private readonly CancellationTokenSource _lifetime = new();
        private AccountDetails? _details;
        private AccountLifecycleRequest? _accountRequest;
        private AccountOperationRequest? _operationRequest;
        private AccountLifecyclePreview? _preview;
        private string _selectedAction;
        private string _searchText = string.Empty;
        private string _reason = string.Empty;
        private string? _error;
        private string _summary = string.Empty;
        private string _targetSummary = string.Empty;
        private bool _isBusy;
        private bool _isApplying;
        /// <summary>
        /// When true, CanEdit turns false, which locks every input setter, and ApplyLabel switches
        /// to the retry text. Only Invalidate clears it.
        /// </summary>
        private bool _applyOutcomeUnknown;
        private bool _disposed;
        /// <summary>
        /// Stale-result guard. SearchAsync, Invalidate, a change in permission and Dispose all
        /// increment it. Async continuations compare it with the value they captured and return
        /// without writing state if it differs.
        /// </summary>
        private int _selectionVersion;
        private ExchangeAccountCandidate? _selectedSource;
        private AccountListItem? _selectedTarget;
        private AccountLifecycleOperationOption? _selectedOperation;
        private PendingWorkChoice? _pendingChoice;
        private RelinkActivationChoice? _activationChoice;
        /// <summary>
        /// The last known permission state, so AuthorizationChanged only clears state when the
        /// permission actually flips.
        /// </summary>
        private bool _manageGranted;

        public AccountLifecycleViewModel(AccountListItem account, IAccountReadStore accounts, IExchangeAccountCatalogReader source,
            AccountLifecycleService lifecycle, AccountOperationLifecycleService operations, AccountLifecycleReviewService review, string operatorName,
            IOperationalAuthorizationPolicy authorization, ILogger<AccountLifecycleViewModel>? logger = null)
        {
            _account = account;
            _accounts = accounts;
            _source = source;
            _lifecycle = lifecycle;
            _operations = operations;
            _review = review;
            _operatorName = operatorName;
            _authorization = authorization;
            _logger = logger ?? NullLogger<AccountLifecycleViewModel>.Instance;
            // A deleted account can only be restored, so it starts on Restore. Any other account
            // starts on RefreshSourceData.
            _selectedAction = account.DeletedUtc.HasValue ? nameof(AccountLifecycleAction.Restore) : nameof(AccountLifecycleAction.RefreshSourceData);
            _manageGranted = CanView;
            // The keys are the action identifiers that SelectedAction and the Needs* properties
            // compare against. Three keys are enum names; "Remove", "RestoreOperation", "Copy" and
            // "Move" are plain strings. The values are the display labels.
            Actions = account.DeletedUtc.HasValue
                ? new[] { new KeyValuePair<string, string>(nameof(AccountLifecycleAction.Restore), "استعادة الحساب") }
                : new[]
                {
                    new KeyValuePair<string, string>(nameof(AccountLifecycleAction.RefreshSourceData), "تحديث بيانات الحساب من المالي"),
                    new KeyValuePair<string, string>(nameof(AccountLifecycleAction.Relink), "إعادة الربط بحساب من المالي"),
                    new KeyValuePair<string, string>("Remove", "إزالة عملية"),
                    new KeyValuePair<string, string>("RestoreOperation", "استعادة عملية"),
                    new KeyValuePair<string, string>("Copy", "نسخ إعدادات عملية"),
                    new KeyValuePair<string, string>("Move", "نقل إعدادات عملية")
                };
            // Command adds the ManageAccounts check on top of each predicate. Search is only
            // offered for actions that fill a source or target list, which are Relink, Copy and
            // Move.
            SearchCommand = Command(SearchAsync, () => !IsBusy && CanEdit && (NeedsSource || NeedsTarget));
            PreviewCommand = Command(PreviewAsync, () => !IsBusy && CanEdit);
            ApplyCommand = Command(ApplyAsync, () => CanApply);
            // The "more" commands only become available after a full page. Their flags are changed
            // in ReadImpactPageAsync, and ExecuteAsync's finally block refreshes them through
            // IsBusy.
            MoreSourceImpactCommand = Command(() => LoadMoreImpactAsync(false), () => !IsBusy && _moreSourceImpact);
            MoreTargetImpactCommand = Command(() => LoadMoreImpactAsync(true), () => !IsBusy && _moreTargetImpact);
            // Dispose removes this handler, so a policy event cannot reach a disposed view model.
            _authorization.Changed += AuthorizationChanged;
        }

        public AccountListItem Account => _account;
        public AccountDetails? CurrentDetails => _details;
        public IReadOnlyList<KeyValuePair<string, string>> Actions { get; }
        public ObservableCollection<ExchangeAccountCandidate> SourceAccounts { get; } = [];
        public ObservableCollection<AccountListItem> TargetAccounts { get; } = [];
        public ObservableCollection<AccountLifecycleOperationOption> Operations { get; } = [];
        public ObservableCollection<AccountLifecycleImpactRow> ImpactItems { get; } = [];
        public AsyncRelayCommand MoreSourceImpactCommand { get; }
        public AsyncRelayCommand MoreTargetImpactCommand { get; }
        public string OperationSettingsSummary { get => _operationSettingsSummary; private set { _operationSettingsSummary = value; Changed(); } }
        public AsyncRelayCommand SearchCommand { get; }
        public AsyncRelayCommand PreviewCommand { get; }
        public AsyncRelayCommand ApplyCommand { get; }
        /// <summary>
        /// Falls back from the account name, to the account number, to the exchange id, taking the
        /// first that is not null.
        /// </summary>
        public string AccountTitle => _account.AccountName ?? _account.AccountNumber ?? _account.ExchangeAccountId;
        /// <summary>
        /// _details stays null for a deleted account, because InitializeAsync skips the read. It is
        /// also null before initialization and after permission is revoked, so each of these cases
        /// shows the deleted-account text.
        /// </summary>
        public string CurrentSummary => _details is null
            ? "الحساب محذوف؛ ستُحفظ هويته وهواتفه ومجموعاته وسجل رسائله. سيُستعاد معطلًا وتلزم مراجعة المصدر."
            : $"الحساب: {State(_details.IsEnabled)} — الرد الآلي: {State(_details.AutoReplyEnabled)}\n{string.Join("، ", Operations.Select(operation => operation.DisplayName))}\n{Destinations(_details)}";
        public AccountLifecyclePreview? Preview => _preview;
        /// <summary>
        /// Comes from whichever request the last preview built. It is null after Invalidate.
        /// </summary>
        public Guid? RequestId => _accountRequest?.RequestId ?? _operationRequest?.RequestId;
        public bool ApplyOutcomeUnknown => _applyOutcomeUnknown;
        /// <summary>
        /// Always false once disposed, whatever the policy answers.
        /// </summary>
        public bool CanView => !_disposed && _authorization.Authorize(OperationalOperation.ManageAccounts).Allowed;
        /// <summary>
        /// Cancelling pending work also needs the SendMessages permission.
        /// </summary>
        public bool CanCancelWithPermission => CanCancelPending && _authorization.Authorize(OperationalOperation.SendMessages).Allowed;
        public bool IsInitialized { get; private set; }
        public bool SearchCompleted { get; private set; }
        public ExchangeAccountCandidate? PreviewSource { get; private set; }
        public AccountDetails? PreviewTarget { get; private set; }
        public AccountLifecycleResult? LastResult { get; private set; }
        public Guid? LastResultRequestId { get; private set; }
        public Guid? LastResultPreviewId { get; private set; }

        public string TargetSummary { get => _targetSummary; private set { _targetSummary = value; Changed(); } }
        public string Summary { get => _summary; private set { _summary = value; Changed(); } }
        public string? ErrorMessage { get => _error; private set { _error = value; Changed(); } }
        public bool IsBusy { get => _isBusy; private set { _isBusy = value; Changed(); RefreshCommands(); } }
        public bool IsApplying { get => _isApplying; private set { _isApplying = value; Changed(); Changed(nameof(CanEdit)); } }
        /// <summary>
        /// Needs a preview with no blocking code. Invalidate clears the preview, so any input
        /// change disables Apply until a new preview succeeds.
        /// </summary>
        public bool CanApply => !IsBusy && _preview is not null && _preview.BlockingCode is null && !_disposed;
        public bool CanEdit => !IsApplying && !_applyOutcomeUnknown;
        public string ApplyLabel => _applyOutcomeUnknown ? "التحقق وإعادة المحاولة بنفس الطلب" : "تأكيد وتنفيذ";
        public bool NeedsSource => SelectedAction == nameof(AccountLifecycleAction.Relink);
        public bool NeedsTarget => SelectedAction is "Copy" or "Move";
        public bool NeedsOperation => SelectedAction is "Remove" or "RestoreOperation"
            or "Copy" or "Move";
        public bool IsRelink => SelectedAction == nameof(AccountLifecycleAction.Relink);
        /// <summary>
        /// False only for Copy. The value is copied onto each impact row as it is added.
        /// </summary>
        public bool CanCancelPending => SelectedAction != "Copy";

        public string SelectedAction
        {
            get => _selectedAction;
            set
            {
                // The setter ignores the value while inputs are locked, when it is unchanged, or
                // when the key is not offered in Actions, for example "Copy" on a deleted account.
                if (!CanEdit || _selectedAction == value || !Actions.Any(action => action.Key == value)) return;
                // A new action resets every dependent choice and list, because a source, target or
                // operation picked for one action does not apply to another. Changed(string.Empty)
                // tells bindings that all properties may have changed.
                _selectedAction = value; SearchCompleted = false; _selectedSource = null; _selectedTarget = null; _selectedOperation = null; _activationChoice = null; _pendingChoice = null;
                SourceAccounts.Clear(); TargetAccounts.Clear(); TargetSummary = string.Empty; Invalidate(); Changed(string.Empty);
            }
        }
        /// <summary>
        /// Each setter below ignores writes while CanEdit is false. Otherwise it calls Invalidate,
        /// which discards any preview built from the old value. Changing the search text also marks
        /// the search as not done.
        /// </summary>
        public string SearchText { get => _searchText; set { if (!CanEdit) return; _searchText = value; SearchCompleted = false; Invalidate(); Changed(); } }
        public string Reason { get => _reason; set { if (!CanEdit) return; _reason = value; Invalidate(); Changed(); } }
        public ExchangeAccountCandidate? SelectedSource { get => _selectedSource; set { if (!CanEdit) return; _selectedSource = value; Invalidate(); Changed(); } }
        public AccountListItem? SelectedTarget { get => _selectedTarget; set { if (!CanEdit) return; _selectedTarget = value; Invalidate(); Changed(); } }
        public AccountLifecycleOperationOption? SelectedOperation { get => _selectedOperation; set { if (!CanEdit) return; _selectedOperation = value; Invalidate(); Changed(); } }
        public PendingWorkChoice? PendingChoice { get => _pendingChoice; set { if (!CanEdit) return; _pendingChoice = value; Invalidate(); Changed(); } }
        public RelinkActivationChoice? ActivationChoice { get => _activationChoice; set { if (!CanEdit) return; _activationChoice = value; Invalidate(); Changed(); } }
        public async Task InitializeAsync()
        {
            // Captured before the await. If a search, an edit or a permission change bumps the
            // version during the read, the loaded details are discarded and IsInitialized stays
            // false.
            var selection = _selectionVersion;
            await ExecuteAsync(async () =>
            {
                if (!_account.DeletedUtc.HasValue)
                {
                    var details = await _accounts.ReadDetailsAsync(_account.NotificationAccountId, _lifetime.Token);
                    if (selection != _selectionVersion || !CanView) return;
                    // The account vanished since the list was read. The code goes through
                    // ExecuteAsync into the error text.
                    if (details is null) throw new InvalidOperationException("PREVIEW_STALE");
                    _details = details;
                    Operations.Clear();
                    // Live operations are listed first with IsDeleted false, then deleted ones
                    // with IsDeleted true. PreviewAsync relies on that flag to match Remove
                    // against RestoreOperation.
                    foreach (var operation in _details.Operations) Operations.Add(new(operation, false));
                    foreach (var operation in _details.DeletedOperations) Operations.Add(new(operation, true));
                }
                IsInitialized = true;
                Changed(nameof(CurrentDetails));
                Changed(nameof(CurrentSummary));
            });
        }

        public async Task SearchAsync()
        {
            if (!CanEdit) return;
            // Incrementing the version supersedes any earlier search still running. The text and
            // action are copied, so edits made during the await do not mix into this run.
            var selection = ++_selectionVersion; SearchCompleted = false; var search = SearchText; var action = SelectedAction;
            await ExecuteAsync(async () =>
            {
                if (action == nameof(AccountLifecycleAction.Relink))
                {
                    // Relink searches the exchange catalog with a request built from 100 and the
                    // captured text. A null catalog reader becomes SOURCE_UNAVAILABLE.
                    var result = await (_source ?? throw new InvalidOperationException("SOURCE_UNAVAILABLE")).SearchAsync(new(100, search), _lifetime.Token);
                    if (selection != _selectionVersion || _disposed) return;
                    SourceAccounts.Clear(); foreach (var item in result) SourceAccounts.Add(item);
                }
                else if (action is "Copy" or "Move")
                {
                    var result = await _accounts.ReadPageAsync(new(100, null, search, null, AccountVisibility.Active, null), _lifetime.Token);
                    if (selection != _selectionVersion || _disposed) return;
                    TargetAccounts.Clear();
                    // The current account is filtered out, so it cannot be picked as its own copy
                    // or move target.
                    foreach (var item in result.Where(row => row.NotificationAccountId != _account.NotificationAccountId)) TargetAccounts.Add(item);
                }
                // Also set for actions that fill no list, so the view can treat the search as
                // finished.
                SearchCompleted = true; Changed(nameof(SearchCompleted));
            });
        }

        public async Task PreviewAsync()
        {
            if (!CanEdit) return;
            // Loads details on demand. If loading fails, is superseded, or permission is missing,
            // the preview stops here.
            if (!IsInitialized) await InitializeAsync();
            if (!IsInitialized) return;
            // Clears the previous preview and impact rows first. The version captured after
            // Invalidate identifies this preview run.
            Invalidate(); var selection = _selectionVersion;
            await ExecuteAsync(async () =>
            {
                // Every action needs a pending-work choice. Only Relink also needs an activation
                // choice. A missing choice throws a code that ExecuteAsync explains.
                if (!PendingChoice.HasValue) throw new InvalidOperationException("PENDING_CHOICE_REQUIRED");
                if (IsRelink && !ActivationChoice.HasValue) throw new InvalidOperationException("ACTIVATION_CHOICE_REQUIRED");
                // A blank reason only sets a message and returns, without going through the
                // exception path.
                if (string.IsNullOrWhiteSpace(Reason))
                {
                    ErrorMessage = "اكتب سبب الإجراء لحفظه في سجل المراجعة.";
                    return;
                }
                AccountDetails? targetDetails = null;
                ExchangeAccountCandidate? previewSource = null;
                AccountLifecyclePreview preview;
                string? settingsSummary = null;
                if (NeedsOperation)
                {
                    var selected = SelectedOperation ?? throw new InvalidOperationException("SELECTION_REQUIRED");
                    // RestoreOperation must target a deleted operation, and Remove, Copy and Move
                    // must target a live one. A mismatch is reported as SELECTION_REQUIRED.
                    if ((SelectedAction == "RestoreOperation") != selected.IsDeleted) throw new InvalidOperationException("SELECTION_REQUIRED");
                    if (NeedsTarget)
                    {
                        var target = SelectedTarget ?? throw new InvalidOperationException("SELECTION_REQUIRED");
                        // The target is re-read instead of using the list row, so the request
                        // carries the target's current row version.
                        var loadedTarget = await _accounts.ReadDetailsAsync(target.NotificationAccountId, _lifetime.Token)
                            ?? throw new InvalidOperationException("PREVIEW_STALE");
                        if (selection != _selectionVersion || !CanView) return;
                        targetDetails = loadedTarget;
                        TargetSummary = $"الحساب الهدف: {loadedTarget.AccountName}\n{Destinations(loadedTarget)}\nتُنقل الإعدادات فقط وتبقى معطلة. لا تُنسخ الهواتف أو روابط المجموعات أو الرسائل.";
                    }
                    // RestoreOperation maps to AccountOperationAction.Restore. "Remove", "Copy"
                    // and "Move" are parsed by name, so those keys must match enum member names.
                    // The target id and row version are null unless Copy or Move loaded a target.
                    _operationRequest = new(Guid.NewGuid(), SelectedAction == "RestoreOperation"
                        ? AccountOperationAction.Restore : (AccountOperationAction)Enum.Parse(typeof(AccountOperationAction), SelectedAction), selected.Operation.AccountOperationSettingId, selected.Operation.RowVersion,
                        targetDetails?.NotificationAccountId, targetDetails?.RowVersion, PendingChoice!.Value, _operatorName, Reason.Trim());
                    preview = await _operations.PreviewAsync(_operationRequest, _lifetime.Token);
                    var sourceSettings = await _review.ReadOperationSettingsAsync(_account.NotificationAccountId, selected.Operation.AccountOperationSettingId, _lifetime.Token);
                    settingsSummary = AccountLifecycleReviewText.Describe("إعدادات العملية المصدر", selected.Operation, sourceSettings);

                    // If the target already holds a deleted operation with the same code, its
                    // settings are added to the summary, because the source setting takes its
                    // place.
                    var deletedTarget = targetDetails?.DeletedOperations.SingleOrDefault(operation => operation.OperationCode == selected.Operation.OperationCode);
                    if (deletedTarget is not null)
                    {
                        var targetSettings = await _review.ReadOperationSettingsAsync(targetDetails!.NotificationAccountId, deletedTarget.AccountOperationSettingId, _lifetime.Token);
                        settingsSummary += "\n\n" + AccountLifecycleReviewText.Describe("إعدادات العملية المحذوفة لدى الهدف — سيحل محلها إعداد المصدر", deletedTarget, targetSettings);
                    }
                    // Checked again after the settings reads, so a superseded run does not
                    // overwrite the summary of a newer one.
                    if (selection != _selectionVersion || _disposed) return;
                    OperationSettingsSummary = settingsSummary;
                }
                else
                {
                    var source = SelectedSource;
                    // RefreshSourceData ignores SelectedSource and re-reads the linked source
                    // record using the identity, schema and key stored on the details. A missing
                    // record becomes SOURCE_UNAVAILABLE. Restore passes whatever SelectedSource
                    // holds, which is usually null.
                    if (SelectedAction == nameof(AccountLifecycleAction.RefreshSourceData))
                    {
                        var reader = _source ?? throw new InvalidOperationException("SOURCE_UNAVAILABLE");
                        var details = _details ?? throw new InvalidOperationException("PREVIEW_STALE");
                        source = await reader
                            .ReadByKeyAsync(details.SourceIdentity, details.SourceSchema, details.SourceAccountKey, _lifetime.Token)
                            ?? throw new InvalidOperationException("SOURCE_UNAVAILABLE");
                    }
                    if (NeedsSource && source is null) throw new InvalidOperationException("SELECTION_REQUIRED");
                    if (source is not null)
                    {
                        if (selection != _selectionVersion || !CanView) return;
                        previewSource = source;
                        TargetSummary = $"الحالي: {_details?.AccountName} — {_details?.AccountNumber}\nمن المالي: {source.AccountName} — {source.AccountNumber}\nالمصدر: {source.SourceDisplayName}\nتبقى الهواتف وروابط المجموعات الحالية؛ راجعها في محرر الحساب عند الحاجة.";
                    }
                    // Only RefreshSourceData, Relink and Restore reach this branch, and the switch
                    // sends every other key to Restore. The row version prefers the loaded details
                    // and falls back to the list row. If both are null, the result is
                    // PREVIEW_STALE.
                    _accountRequest = new(Guid.NewGuid(), SelectedAction switch { nameof(AccountLifecycleAction.RefreshSourceData) => AccountLifecycleAction.RefreshSourceData,
                        nameof(AccountLifecycleAction.Relink) => AccountLifecycleAction.Relink, _ => AccountLifecycleAction.Restore },
                        _account.NotificationAccountId, _details?.RowVersion ?? _account.RowVersion ?? throw new InvalidOperationException("PREVIEW_STALE"), source, PendingChoice!.Value,
                        IsRelink ? ActivationChoice : null, _operatorName, Reason.Trim());
                    preview = await _lifecycle.PreviewAsync(_accountRequest, _lifetime.Token);
                }
                // Impact rows are read before the preview is published. The source page is always
                // read, and the target page only for Copy and Move. Both start at offset zero
                // because Invalidate reset the offsets.
                if (selection != _selectionVersion || _disposed) return;
                await ReadImpactPageAsync(false, selection);
                if (NeedsTarget) await ReadImpactPageAsync(true, selection);
                if (selection != _selectionVersion || _disposed) return;
                // The preview, source and target are set together only after the final version
                // check. CanApply is re-evaluated when ExecuteAsync clears IsBusy.
                _preview = preview;
                PreviewSource = previewSource;
                PreviewTarget = targetDetails;
                var impact = preview.Impact;
                // The resource format receives six impact counts, then the explanations of the
                // review codes joined by newlines.
                Summary = string.Format(ReplacementText.AccountImpactSummary,
                    impact.FrozenPending, impact.ProviderOutstanding, impact.ActiveLeases, impact.UnfrozenWork,
                    impact.ScheduledTasks, impact.AutoReplyRequests, string.Join("\n", preview.ReviewCodes.Select(AccountLifecycleMessages.Explain)));
                // Shows why the preview blocks Apply. When there is no blocking code, the
                // explanation of null becomes the message.
                ErrorMessage = AccountLifecycleMessages.Explain(preview.BlockingCode);
                PreviewReady?.Invoke();
            });
        }

        /// <summary>
        /// Uses the current version without incrementing it, so the new page adds to the rows
        /// already listed instead of replacing them.
        /// </summary>
        private async Task LoadMoreImpactAsync(bool target)
        {
            var selection = _selectionVersion;
            await ExecuteAsync(() => ReadImpactPageAsync(target, selection));
        }
        private async Task ReadImpactPageAsync(bool target, int selection)
        {
            // The target side reads the target account from the operation request with no
            // operation filter. The source side reads this account, filtered by the operation id
            // when an operation request exists, and by none for account-level actions.
            var account = target ? _operationRequest!.TargetAccountId!.Value : _account.NotificationAccountId;
            var operation = target ? null : _operationRequest?.OperationId;
            var offset = target ? _targetImpactOffset : _sourceImpactOffset;
            var values = await _review.ReadPageAsync(account, operation, offset, 50, _lifetime.Token);
            if (selection != _selectionVersion || _disposed) return;
            foreach (var value in values) ImpactItems.Add(new(value, target) { CancellationAllowed = CanCancelPending });
            // Example: a first page of 50 rows gives offset 50 and keeps "more" on. A next page of
            // 12 rows gives offset 62 and turns it off.
            if (target) { _targetImpactOffset += values.Count; _moreTargetImpact = values.Count == 50; }
            else { _sourceImpactOffset += values.Count; _moreSourceImpact = values.Count == 50; }
        }

        public async Task ApplyAsync()
        {
            // Snapshots the preview and both requests before awaiting, so the call sends the pair
            // that produced the preview. PreviewAsync assigns only one of the two requests after
            // Invalidate cleared both, and the null check picks the branch.
            if (!CanApply) return; var preview = _preview!; var accountRequest = _accountRequest; var operationRequest = _operationRequest;
            await ExecuteAsync(async () =>
            {
                var result = accountRequest is not null
                    ? await _lifecycle.ApplyAsync(accountRequest, preview.PreviewId, _lifetime.Token)
                    : await _operations.ApplyAsync(operationRequest!, preview.PreviewId, _lifetime.Token);
                // Records which request and preview produced the result. Completed passes the
                // result on even when it reports failure.
                LastResult = result; LastResultRequestId = accountRequest?.RequestId ?? operationRequest!.RequestId; LastResultPreviewId = preview.PreviewId;
                _logger.LogInformation("Account lifecycle action {Action} completed. Succeeded={Succeeded} Code={Code}", SelectedAction, result.Succeeded, result.ErrorCode);
                Completed?.Invoke(result);
            });
        }

        private async Task ExecuteAsync(Func<Task> action)
        {
            // The gate is single-flight. A call made while busy or after disposal returns at once
            // and is not queued.
            if (IsBusy || _disposed) return;
            IsBusy = true; ErrorMessage = null;
            try
            {
                // Permission is checked at the start of every run, not only through command
                // availability, because commands can be bypassed by calling the methods directly.
                // A denial is reported as PERMISSION_DENIED.
                if (!_authorization.Authorize(OperationalOperation.ManageAccounts).Allowed) throw new UnauthorizedAccessException();
                await action();
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Any other failure discards the preview unless the apply outcome is unknown,
                // where it is kept for a retry of the same request. The exception message is
                // treated as a code, for example PREVIEW_STALE, and turned into text.
                if (!_applyOutcomeUnknown) Invalidate();
                _logger.LogWarning("Account lifecycle action {Action} failed with {ExceptionType}.", SelectedAction, exception.GetType().Name);
                ErrorMessage = AccountLifecycleMessages.Explain(exception is UnauthorizedAccessException ? "PERMISSION_DENIED" : exception.Message);
            }
            finally { IsBusy = false; }
        }
        /// <summary>
        /// Wraps each predicate so that every command also requires ManageAccounts when the policy
        /// is asked.
        /// </summary>
        private AsyncRelayCommand Command(Func<Task> action, Func<bool> canExecute) => new(action, () => canExecute() && _authorization.Authorize(OperationalOperation.ManageAccounts).Allowed);
        private void AuthorizationChanged(object? sender, EventArgs arguments)
        {
            // Acts only on a real flip of the permission. Bumping the version makes any in-flight
            // run drop its results.
            var grantedNow = CanView;
            if (grantedNow != _manageGranted)
            {
                _manageGranted = grantedNow;
                _selectionVersion++;
                if (!IsApplying && !_applyOutcomeUnknown) Invalidate();
                if (!grantedNow)
                {
                    IsInitialized = false; SearchCompleted = false;
                    // On revocation, loaded data and lists are cleared. Details, operations and
                    // the target summary are kept while an apply is running or its outcome is
                    // unknown.
                    if (!IsApplying && !_applyOutcomeUnknown) { _details = null; Operations.Clear(); }
                    SourceAccounts.Clear(); TargetAccounts.Clear();
                    if (!IsApplying && !_applyOutcomeUnknown) TargetSummary = string.Empty;
                }
            }
            // Runs even without a flip, since every command's availability asks the policy again.
            RefreshCommands();
        }
        private void Invalidate()
        {
            // Clearing the unknown-outcome flag here also unlocks the inputs through CanEdit.
            // Everything a preview produced is reset, together with the impact paging.
            _applyOutcomeUnknown = false;
            _selectionVersion++; _preview = null; _accountRequest = null; _operationRequest = null; PreviewSource = null; PreviewTarget = null; LastResult = null; LastResultRequestId = LastResultPreviewId = null;
            Summary = string.Empty; OperationSettingsSummary = string.Empty; ImpactItems.Clear(); _sourceImpactOffset = _targetImpactOffset = 0; _moreSourceImpact = _moreTargetImpact = false;
            Changed(nameof(CanEdit)); Changed(nameof(ApplyLabel)); RefreshCommands();
        }
        /// <summary>
        /// Raises change notifications for the computed properties and re-evaluates every command.
        /// The null checks on the commands allow calls before a command field is assigned.
        /// </summary>
        private void RefreshCommands() { Changed(nameof(CanView)); Changed(nameof(IsInitialized)); Changed(nameof(Preview)); Changed(nameof(RequestId)); Changed(nameof(ApplyOutcomeUnknown)); Changed(nameof(CanCancelWithPermission)); Changed(nameof(CanApply)); SearchCommand?.RaiseCanExecuteChanged(); PreviewCommand?.RaiseCanExecuteChanged(); ApplyCommand?.RaiseCanExecuteChanged(); MoreSourceImpactCommand?.RaiseCanExecuteChanged(); MoreTargetImpactCommand?.RaiseCanExecuteChanged(); }
        private static string State(bool enabled) => enabled ? "مفعّل" : "معطل";
        /// <summary>
        /// A group shows as enabled only when both its link and the group itself are enabled.
        /// </summary>
        private static string Destinations(AccountDetails details) => $"الهواتف: {string.Join("، ", details.Phones.Select(phone => $"{phone.NormalizedPhone} ({State(phone.IsEnabled)})"))}\nالمجموعات: {string.Join("، ", details.Groups.Select(group => $"{group.GroupName} ({State(group.LinkEnabled && group.GroupEnabled)})"))}";
        public event Action<AccountLifecycleResult>? Completed;
        public event Action? PreviewReady;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
        /// <summary>
        /// Can be called more than once. Bumping the version and cancelling the token make pending
        /// awaits end with a cancellation that ExecuteAsync swallows, and removing the handler
        /// stops policy events.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; _selectionVersion++; _authorization.Changed -= AuthorizationChanged; SearchCommand.Dispose(); PreviewCommand.Dispose(); ApplyCommand.Dispose(); MoreSourceImpactCommand.Dispose(); MoreTargetImpactCommand.Dispose(); _lifetime.Cancel(); _lifetime.Dispose(); }
    }
}
