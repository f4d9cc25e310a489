/*
 * Pages the account links of one selected group into Rows, lets the user search candidate accounts
 * to link, and routes save, revert and delete on each row to that row's editor, whose save and
 * delete call back into MutateAsync. Every asynchronous read or write captures the generation
 * counter and group id first and, through Current, drops its result if SetGroup, an authorization
 * change or Dispose bumped the generation meanwhile. A write that threw after being issued marks
 * its group as uncertain, which blocks editing until a successful load clears the mark. After each
 * successful page load, template source summaries are fetched for that page's rows. Attach must
 * run before anything is enabled, because CanView requires the active flag.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

public sealed class GroupAccountLinksModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Used as the page size for both link and candidate reads and as the "more" test: a page of
    /// exactly 100 sets HasMore, while 99 marks the end. It also caps how many source summaries one
    /// row may receive.
    /// </summary>
    private const int PageSize = 100;
    private readonly IGroupAccountReadStore _read;
    private readonly IAccountReadStore _accounts;
    private readonly IAccountManagementStore _write;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly IUserDialogService _dialogs;
    private readonly ILogger<GroupAccountLinksModel> _logger;
    /// <summary>
    /// Group whose links are shown; null means no group, so CanView is false and every command is
    /// disabled.
    /// </summary>
    private GroupRowEditor? _group;
    /// <summary>
    /// Bumped whenever the context changes; async continuations compare their captured copy with it
    /// to detect stale results.
    /// </summary>
    private int _generation;
    private bool _active;
    /// <summary>
    /// Grants recorded at Attach, SetGroup and authorization changes, so AuthorizationChanged can
    /// tell whether a grant actually flipped.
    /// </summary>
    private bool _viewGranted;
    private bool _manageGranted;
    private string _search = string.Empty;
    private string _candidateSearch = string.Empty;
    /// <summary>
    /// Search texts that produced the current pages; paging further requires the typed text to
    /// still match, so a next page is never appended under a different filter.
    /// </summary>
    private string _appliedSearch = string.Empty;
    private string _appliedCandidateSearch = string.Empty;
    /// <summary>
    /// Keyset cursors holding the id of the last item of the previous page; null requests the first
    /// page.
    /// </summary>
    private long? _before;
    private long? _candidateBefore;
    private AccountListItem? _selectedAccount;
    /// <summary>
    /// Maps a WhatsApp group id to the account id of a write whose outcome is unknown; while the
    /// current group is present here, ReconciliationRequired is true and CanEdit is false.
    /// </summary>
    private readonly Dictionary<long, long> _uncertainGroups = [];

    public GroupAccountLinksModel(IGroupAccountReadStore read, IAccountReadStore accounts,
        IAccountManagementStore write, IOperationalAuthorizationPolicy authorization,
        IUserDialogService dialogs, ILogger<GroupAccountLinksModel>? logger = null)
    {
        _read = read;
        _accounts = accounts;
        _write = write;
        _authorization = authorization;
        _dialogs = dialogs;
        _logger = logger ?? NullLogger<GroupAccountLinksModel>.Instance;
        // Reload is refused while edits are pending unless a reconciliation is outstanding.
        ReloadCommand = new AsyncRelayCommand(() => LoadAsync(), () => CanInteract && (!IsDirty || ReconciliationRequired));
        MoreCommand = new AsyncRelayCommand(() => LoadAsync(true), () =>
            CanInteract && HasMore && !IsDirty && Search == _appliedSearch);
        SearchAccountsCommand = new AsyncRelayCommand(() => LoadCandidatesAsync(), () => CanEdit);
        MoreAccountsCommand = new AsyncRelayCommand(() => LoadCandidatesAsync(true), () =>
            CanEdit && HasMoreAccounts && CandidateSearch == _appliedCandidateSearch);
        LinkCommand = new AsyncRelayCommand(LinkAsync, () => CanLinkNew && SelectedAccount is not null);
        ClearAccountCommand = new RelayCommand(_ => SelectedAccount = null, _ => CanInteract && SelectedAccount is not null);
        // Save, revert and delete take the row as the command parameter, check that it belongs to
        // the current group and then run the matching command of the row's own editor.
        SaveCommand = new RelayCommand(value => ((GroupAccountLinkRow)value!).Editor.SaveCommand.Execute(null), value =>
            Owns(value) && CanEdit && ((GroupAccountLinkRow)value!).Editor.SaveCommand.CanExecute(null));
        RevertCommand = new RelayCommand(value => ((GroupAccountLinkRow)value!).Editor.CancelCommand.Execute(null), value =>
            Owns(value) && CanInteract && ((GroupAccountLinkRow)value!).Editor.CancelCommand.CanExecute(null));
        DeleteCommand = new RelayCommand(value => ((GroupAccountLinkRow)value!).Editor.DeleteCommand.Execute(null), value =>
            Owns(value) && CanEdit && ((GroupAccountLinkRow)value!).Editor.DeleteCommand.CanExecute(null));
        // Offered only for rows whose editor reports a conflict; it reloads while discarding that
        // row's draft.
        ReloadRowCommand = new RelayCommand(async value => await ReloadRowAsync((GroupAccountLinkRow)value!), value =>
            Owns(value) && CanInteract && ((GroupAccountLinkRow)value!).Editor.HasConflict);
        RulesCommand = new RelayCommand(value => RulesRequested?.Invoke(((GroupAccountLinkRow)value!).RulesContext),
            value => Owns(value) && CanInteract && DailyRulesAllowed());
        TemplatesCommand = new RelayCommand(value => TemplatesRequested?.Invoke((GroupAccountLinkRow)value!),
            value => Owns(value) && CanInteract && TemplatesAllowed());
        OpenAccountCommand = new RelayCommand(value => AccountRequested?.Invoke((GroupAccountLinkRow)value!),
            value => CanInteract && Owns(value));
        EditSourceCommand = new RelayCommand(value => SourceRequested?.Invoke((GroupTemplateSourceItem)value!),
            value => CanInteract && TemplatesAllowed() && OwnsSource(value));
        ReloadSourcesCommand = new RelayCommand(async value => await RefreshSourcesAsync((GroupAccountLinkRow)value!),
            value => CanInteract && TemplatesAllowed() && Owns(value) && !((GroupAccountLinkRow)value!).IsSourcesLoading);
    }

    public ObservableCollection<GroupAccountLinkRow> Rows { get; } = [];
    public ObservableCollection<AccountListItem> Accounts { get; } = [];
    /// <summary>
    /// Hooks set by the owner; rules and templates stay disabled until replaced.
    /// </summary>
    public Func<bool> InteractionAllowed { get; set; } = () => true;
    public Func<long, Task>? RefreshGroupMetadataAsync { get; set; }
    public Func<bool> DailyRulesAllowed { get; set; } = () => false;
    public Func<bool> TemplatesAllowed { get; set; } = () => false;
    /// <summary>
    /// Viewing needs an attached model, a group, and both ManageGroups and ManageTemplates;
    /// CanManage adds ManageAccounts.
    /// </summary>
    public bool CanView => _active && _group is not null
        && _authorization.Authorize(OperationalOperation.ManageGroups).Allowed
        && _authorization.Authorize(OperationalOperation.ManageTemplates).Allowed;
    public bool CanManage => CanView && _authorization.Authorize(OperationalOperation.ManageAccounts).Allowed;
    public bool CanInteract => CanView && !IsBusy && InteractionAllowed();
    public bool CanEdit => CanInteract && CanManage && !ReconciliationRequired;
    /// <summary>
    /// New links can only be added while the group's saved state is enabled.
    /// </summary>
    public bool CanLinkNew => CanEdit && (_group?.SavedIsEnabled ?? false);
    public bool IsBusy { get; private set; }
    public bool IsLoaded { get; private set; }
    public bool IsEmpty => IsLoaded && Rows.Count == 0 && !IsBusy;
    public bool HasMore { get; private set; }
    public bool HasMoreAccounts { get; private set; }
    /// <summary>
    /// A chosen candidate account counts as unsaved work alongside dirty row editors.
    /// </summary>
    public bool IsDirty => SelectedAccount is not null || Rows.Any(row => row.Editor.IsDirty);
    public bool ReconciliationRequired => _group is not null && _uncertainGroups.ContainsKey(_group.WhatsAppGroupId);
    public string? Error { get; private set; }
    public string? Status { get; private set; }
    public string Search
    {
        get => _search;
        set { _search = value; Notify(); }
    }
    public string CandidateSearch
    {
        get => _candidateSearch;
        set { _candidateSearch = value; Notify(); }
    }
    public AccountListItem? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Null is always accepted; a non-null account is silently ignored unless editing is
            // allowed and it is in the current candidate list.
            if (value is null || (CanEdit && Accounts.Contains(value)))
            {
                _selectedAccount = value;
                Notify();
            }
        }
    }
    public AsyncRelayCommand ReloadCommand { get; }
    public AsyncRelayCommand MoreCommand { get; }
    public AsyncRelayCommand SearchAccountsCommand { get; }
    public AsyncRelayCommand MoreAccountsCommand { get; }
    public AsyncRelayCommand LinkCommand { get; }
    public RelayCommand ClearAccountCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand RevertCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand ReloadRowCommand { get; }
    public RelayCommand RulesCommand { get; }
    public RelayCommand TemplatesCommand { get; }
    public RelayCommand OpenAccountCommand { get; }
    public RelayCommand EditSourceCommand { get; }
    public RelayCommand ReloadSourcesCommand { get; }
    public event Action<GroupTemplateSourceItem>? SourceRequested;
    public event Action<GroupAccountLinkRow>? AccountRequested;
    public event Action<DailyEntryRulesContext?>? RulesRequested;
    public event Action<GroupAccountLinkRow>? TemplatesRequested;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Idempotent; the Changed subscription made here is removed in Dispose. Attach can run again
    /// after Dispose because it only checks the active flag.
    /// </summary>
    public void Attach()
    {
        if (_active) return;
        _active = true;
        _viewGranted = CanView;
        _manageGranted = CanManage;
        _authorization.Changed += AuthorizationChanged;
        Notify();
    }

    public void SetGroup(GroupRowEditor? group)
    {
        // Same group id, including both null: the editor reference is swapped without clearing
        // rows or bumping the generation, so an in-flight load for that group still applies.
        if (_group?.WhatsAppGroupId == group?.WhatsAppGroupId)
        {
            _group = group;
            Notify();
            return;
        }
        // A different group invalidates all pending work and resets rows, candidates, search
        // texts, cursors and messages.
        _generation++;
        _group = group;
        ClearRows();
        Accounts.Clear(); _selectedAccount = null;
        _search = _candidateSearch = string.Empty;
        _before = _candidateBefore = null;
        HasMoreAccounts = IsLoaded = HasMore = false;
        Status = Error = null;
        _viewGranted = CanView;
        _manageGranted = CanManage;
        Notify();
    }

    public async Task LoadAsync(bool more = false, GroupAccountLinkRow? discardConflict = null)
    {
        // && binds tighter than ||, so paging is additionally refused when there is no more data,
        // edits are pending or the search text has changed since the last load.
        if (!CanInteract || more && (!HasMore || IsDirty || Search != _appliedSearch)) return;
        var generation = _generation;
        var groupId = _group!.WhatsAppGroupId;
        var search = Search;
        // The uncertain mark is read before any await so a mark added during the load is left for
        // the next one.
        var uncertain = _uncertainGroups.TryGetValue(groupId, out var uncertainAccountId);
        var refreshMetadata = false;
        long[]? summaryIds = null;
        IsBusy = true; Error = null; Notify();
        try
        {
            var page = await _read.ReadPageAsync(new GroupAccountPageRequest(groupId, PageSize,
                more ? _before : null, search), CancellationToken.None);
            if (!Current(generation, groupId)) return;
            if (uncertain)
            {
                // The extra argument pins the read to the uncertain account; if that account now
                // shows as linked and is still the selected candidate, the selection is dropped.
                var pinned = await _read.ReadPageAsync(new GroupAccountPageRequest(groupId, PageSize,
                    null, null, uncertainAccountId), CancellationToken.None);
                if (!Current(generation, groupId)) return;
                if (_selectedAccount?.NotificationAccountId == uncertainAccountId &&
                    pinned.Any(item => item.NotificationAccountId == uncertainAccountId)) _selectedAccount = null;
                refreshMetadata = true;
            }
            // Dirty drafts are kept, keyed by link id, except the row passed as discardConflict
            // and, while reconciliation is required, conflicted drafts, which are replaced by
            // fresh rows. Two drafts with the same link id would make ToDictionary throw, which is
            // reported as a read failure.
            var uncommitted = Rows.Where(row => row.Editor.IsDirty &&
                !ReferenceEquals(row, discardConflict) &&
                (!ReconciliationRequired || !row.Editor.HasConflict)).ToDictionary(row =>
                row.Editor.AccountGroupLinkId);
            // Paging keeps the existing rows and appends; a fresh load starts empty. Existing rows
            // pass through ClearRows and AddRow so their handlers are not subscribed twice.
            var next = more ? Rows.ToList() : [];
            ClearRows();
            foreach (var row in next) AddRow(row);
            foreach (var item in page)
            {
                // Links already present are skipped; a draft with the same link id takes the place
                // of the fresh item, so the user's edits survive.
                if (!Rows.Any(row => row.Editor.AccountGroupLinkId == item.Link.AccountGroupLinkId))
                    AddRow(uncommitted.TryGetValue(item.Link.AccountGroupLinkId, out var draft) ? draft : CreateRow(item));
            }
            // Drafts whose links did not come back in this page, for example because the search
            // excludes them, are appended at the end.
            foreach (var row in uncommitted.Values.Where(row => !Rows.Contains(row))) AddRow(row);
            // An empty page leaves the cursor null, and HasMore becomes false because 0 differs
            // from PageSize.
            _before = page.LastOrDefault()?.Link.AccountGroupLinkId;
            _appliedSearch = search; HasMore = page.Count == PageSize; IsLoaded = true;
            summaryIds = page.Select(item => item.Link.AccountGroupLinkId).ToArray();
            // Any successful load clears the uncertain mark of this group.
            _uncertainGroups.Remove(groupId);
        }
        catch (Exception ex)
        {
            // Failures from a stale context are dropped without a message.
            if (Current(generation, groupId))
            {
                Error = ReplacementText.GR07ReadFailed;
                _logger.LogWarning(ex, "Group account page could not be read");
            }
        }
        finally { IsBusy = false; Notify(); }
        // Source summaries are read only for this page's links, after IsBusy has been cleared.
        if (summaryIds is not null && Current(generation, groupId))
            await ReadSourcesAsync(Rows.Where(row => summaryIds.Contains(row.Editor.AccountGroupLinkId)).ToArray());
        // Group metadata is refreshed only when the load reconciled an uncertain write.
        if (refreshMetadata && Current(generation, groupId) && RefreshGroupMetadataAsync is { } refresh)
            await refresh(groupId);
    }

    /// <summary>
    /// Candidate accounts for linking; same generation and paging rules as LoadAsync, plus a
    /// CanManage recheck after the read.
    /// </summary>
    public async Task LoadCandidatesAsync(bool more = false)
    {
        if (!CanEdit || more && (!HasMoreAccounts || CandidateSearch != _appliedCandidateSearch)) return;
        var generation = _generation; var groupId = _group!.WhatsAppGroupId; var search = CandidateSearch;
        IsBusy = true; Error = null; Notify();
        try
        {
            var page = await _accounts.ReadPageAsync(new AccountPageRequest(PageSize,
                more ? _candidateBefore : null, search), CancellationToken.None);
            if (!Current(generation, groupId) || !CanManage) return;
            // A fresh search replaces the list and drops the selection; paging appends.
            if (!more) { Accounts.Clear(); _selectedAccount = null; }
            // Deleted accounts are filtered out after paging, so fewer than 100 can be shown while
            // HasMoreAccounts and the cursor still use the unfiltered page.
            foreach (var account in page.Where(account => account.DeletedUtc is null)) Accounts.Add(account);
            _candidateBefore = page.LastOrDefault()?.NotificationAccountId;
            _appliedCandidateSearch = search;
            HasMoreAccounts = page.Count == PageSize;
        }
        catch (Exception ex)
        {
            if (Current(generation, groupId))
            {
                Error = ReplacementText.GR07ReadFailed;
                _logger.LogWarning(ex, "Group link account lookup could not be read");
            }
        }
        finally { IsBusy = false; Notify(); }
    }

    /// <summary>
    /// Returns an empty list when the row is not owned or the context changed during the read;
    /// exceptions from the read reach the caller.
    /// </summary>
    public async Task<IReadOnlyList<TemplateProducerOption>> ResolveSourcesAsync(GroupAccountLinkRow row)
    {
        if (!CanInteract || !Owns(row)) return [];
        var generation = _generation; var groupId = _group!.WhatsAppGroupId;
        var sources = await _read.ReadTemplateSourcesAsync(groupId, row.Editor.AccountGroupLinkId, CancellationToken.None);
        return Current(generation, groupId) && Owns(row) ? sources : [];
    }

    /// <summary>
    /// A row is owned only while it is in Rows and its editor belongs to the current group.
    /// </summary>
    public bool Owns(object? value) => value is GroupAccountLinkRow row &&
        Rows.Contains(row) && row.Editor.WhatsAppGroupId == _group?.WhatsAppGroupId;
    /// <summary>
    /// A source item is owned only by a row that is not currently loading its sources.
    /// </summary>
    public bool OwnsSource(object? value) => value is GroupTemplateSourceItem item &&
        CanView && Rows.Any(row => !row.IsSourcesLoading && row.Sources.Contains(item) && Owns(row));
    public Task RefreshSourcesAsync(GroupAccountLinkRow row) => CanInteract && Owns(row) ?
        ReadSourcesAsync([row]) : Task.CompletedTask;

    /// <summary>
    /// Each owned row starts a source read and receives a request value that is handed back to
    /// ApplySources. Rows that are not owned are skipped.
    /// </summary>
    private async Task ReadSourcesAsync(IReadOnlyList<GroupAccountLinkRow> rows)
    {
        if (!CanView || rows.Count == 0) return;
        var groupId = _group!.WhatsAppGroupId;
        var generation = _generation;
        var requests = rows.Where(Owns).Select(row => (Row: row, Request: row.BeginSourcesRead())).ToArray();
        try
        {
            if (!TemplatesAllowed())
            {
                foreach (var request in requests)
                    request.Row.ApplySources(request.Request, [], ReplacementText.GR08SourcesUnavailable);
                return;
            }
            var ids = requests.Select(request => request.Row.Editor.AccountGroupLinkId).ToArray();
            var summaries = await _read.ReadSourceSummariesAsync(groupId, ids, CancellationToken.None);
            // A stale context or templates being withdrawn during the read returns without
            // applying anything.
            if (!Current(generation, groupId) || !TemplatesAllowed()) return;
            // Any summary outside the requested links or this group, or not a positive GroupRule
            // source, fails the whole batch.
            if (summaries.Any(value => !ids.Contains(value.AccountGroupLinkId) ||
                value.Source.WhatsAppGroupId != groupId || value.Source.Key.Kind !=
                    Cyrilia.WhatsApp.Application.Messaging.TemplateProducerKind.GroupRule || value.Source.Key.Id <= 0))
                throw new InvalidDataException("Group summary source scope changed.");
            foreach (var request in requests.Where(request => Owns(request.Row)))
            {
                var values = summaries.Where(value =>
                    value.AccountGroupLinkId == request.Row.Editor.AccountGroupLinkId).ToArray();
                // More than PageSize summaries for one row, or two sharing a key and document
                // type, also fail the batch; rows already filled earlier in this loop are
                // overwritten with the failure in the catch.
                if (values.Length > PageSize || values.Select(value => (value.Source.Key,
                    value.Source.DocumentType)).Distinct().Count() != values.Length)
                    throw new InvalidDataException("Group summary source catalog is ambiguous.");
                request.Row.ApplySources(request.Request, values, null);
            }
        }
        catch (Exception ex)
        {
            if (Current(generation, groupId))
            {
                foreach (var request in requests.Where(request => Owns(request.Row)))
                    request.Row.ApplySources(request.Request, [], ReplacementText.BindingSummaryFailed);
                _logger.LogWarning(ex, "Group template source summary batch failed");
            }
        }
        finally { Notify(); }
    }

    /// <summary>
    /// Cancels every editor that can cancel and drops the selected candidate; no CanInteract check
    /// is made here.
    /// </summary>
    public void RevertDrafts()
    {
        foreach (var row in Rows.Where(row => row.Editor.CancelCommand.CanExecute(null)))
            row.Editor.CancelCommand.Execute(null);
        _selectedAccount = null; Notify();
    }

    /// <summary>
    /// Connects the row's save and delete callbacks to MutateAsync with delete false and true.
    /// </summary>
    private GroupAccountLinkRow CreateRow(GroupAccountLinkItem item) => new(item,
        editor => MutateAsync(editor, false), editor => MutateAsync(editor, true));

    /// <summary>
    /// Finds the row by editor reference and refuses when editing is not allowed, the row is gone
    /// or the editor is in conflict.
    /// </summary>
    private async Task MutateAsync(EditableAccountGroupViewModel editor, bool delete)
    {
        var row = Rows.FirstOrDefault(item => ReferenceEquals(item.Editor, editor));
        if (!CanEdit || row is null || editor.HasConflict) return;
        // The version and enabled flag are captured before the confirmation dialog, so the command
        // carries the values present when the action started.
        var version = editor.RowVersion.ToArray();
        var enabled = editor.LinkEnabled;
        await WriteAsync(async () => delete
            ? await _write.DeleteGroupLinkAsync(new DeleteAccountGroupLinkCommand(editor.AccountGroupLinkId, version), CancellationToken.None)
            : await _write.UpdateGroupLinkAsync(new UpdateAccountGroupLinkCommand(editor.AccountGroupLinkId, enabled, version), CancellationToken.None),
            result =>
            {
                // A successful delete unsubscribes and removes the row; an update commits the
                // returned row version into the editor.
                if (delete)
                {
                    editor.PropertyChanged -= RowChanged; Rows.Remove(row);
                }
                else editor.Commit(result.NewRowVersion!);
            }, row.Item.NotificationAccountId, editor,
            delete ? string.Format(ReplacementText.GR07UnlinkPrompt, row.Name) : null);
    }

    /// <summary>
    /// The account is rechecked against the candidate list; it is linked as enabled and the
    /// selection is cleared on success.
    /// </summary>
    public async Task LinkAsync()
    {
        var group = _group;
        if (group is null || !CanLinkNew || SelectedAccount is not { } account ||
            !Accounts.Contains(account)) return;
        var command = new LinkAccountGroupCommand(account.NotificationAccountId, group.WhatsAppGroupId, true);
        await WriteAsync(() => _write.LinkGroupAsync(command, CancellationToken.None), _ => _selectedAccount = null,
            account.NotificationAccountId);
    }

    /// <summary>
    /// Shared write path. Declining the confirmation, a stale context, a conflict or a failure all
    /// return inside try, so finally runs but the reload below is skipped; only an accepted result
    /// reaches it.
    /// </summary>
    private async Task WriteAsync(Func<Task<AccountMutationResult>> write, Action<AccountMutationResult> accept,
        long accountId, EditableAccountGroupViewModel? editor = null, string? confirmation = null)
    {
        var generation = _generation; var groupId = _group!.WhatsAppGroupId;
        IsBusy = true; Error = Status = null; Notify();
        // Separates failures before the write call from failures during or after it; only the
        // latter leave the outcome unknown.
        var issued = false;
        try
        {
            if (confirmation is not null && !await _dialogs.ConfirmAsync(ReplacementText.C2GroupRemoveTitle, confirmation)) return;
            if (!Current(generation, groupId) || !CanManage) return;
            issued = true;
            var result = await write();
            if (!Current(generation, groupId) || !CanManage) return;
            // The editor is marked conflicted, which blocks MutateAsync and enables
            // ReloadRowCommand.
            if (result.ConcurrencyConflict)
            {
                editor?.SetConflict();
                Error = ReplacementText.C2SettingConflict;
                return;
            }
            if (!result.Succeeded)
            {
                Error = result.ErrorCode == "GROUP_ALREADY_LINKED"
                    ? ReplacementText.GR07AlreadyLinked : ReplacementText.C2GroupFailed;
                return;
            }
            accept(result);
            Status = ReplacementText.C2GroupSaved;
        }
        catch (Exception ex)
        {
            if (issued)
            {
                // Recorded even when the context is stale, because the mark is keyed by group id
                // and is reconciled whenever that group is loaded again.
                _uncertainGroups[groupId] = accountId;
                editor?.SetConflict();
            }
            if (Current(generation, groupId))
            {
                Error = ReplacementText.GR07WriteUnknown;
                _logger.LogWarning(ex, "Group account link write failed or returned no confirmation");
            }
            return;
        }
        finally { IsBusy = false; Notify(); }
        // After a successful write the first page is reloaded, then group metadata is refreshed.
        await LoadAsync();
        if (Current(generation, groupId) && RefreshGroupMetadataAsync is { } refresh) await refresh(groupId);
    }

    private async Task ReloadRowAsync(GroupAccountLinkRow row)
    {
        await LoadAsync(discardConflict: row);
    }

    /// <summary>
    /// True only if no context change happened, viewing is still granted and the same group is
    /// selected.
    /// </summary>
    private bool Current(int generation, long groupId) => generation == _generation &&
        CanView && _group?.WhatsAppGroupId == groupId;

    /// <summary>
    /// State is reset only when a grant actually flipped; search texts, cursors and uncertain marks
    /// are kept, and the generation bump makes in-flight work drop its results.
    /// </summary>
    private void AuthorizationChanged(object? sender, EventArgs args)
    {
        if (_viewGranted != CanView || _manageGranted != CanManage)
        {
            _viewGranted = CanView; _manageGranted = CanManage; _generation++;
            ClearRows(); Accounts.Clear(); _selectedAccount = null; IsLoaded = false;
            HasMore = HasMoreAccounts = false;
        }
        Notify();
    }

    /// <summary>
    /// Row edits re-raise this model's notifications; ClearRows must be used instead of Rows.Clear
    /// so these handlers are removed.
    /// </summary>
    private void AddRow(GroupAccountLinkRow row)
    {
        Rows.Add(row);
        row.Editor.PropertyChanged += RowChanged;
    }

    private void ClearRows()
    {
        foreach (var row in Rows) row.Editor.PropertyChanged -= RowChanged;
        Rows.Clear();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs args) => Notify();

    public void RefreshCommands()
    {
        foreach (var command in new AsyncRelayCommand[] { ReloadCommand, MoreCommand,
            SearchAccountsCommand, MoreAccountsCommand, LinkCommand })
            command.RaiseCanExecuteChanged();
        foreach (var command in new RelayCommand[] { ClearAccountCommand, SaveCommand, RevertCommand,
            DeleteCommand, ReloadRowCommand, RulesCommand, TemplatesCommand, OpenAccountCommand,
            EditSourceCommand, ReloadSourcesCommand })
            command.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A null property name signals that every property may have changed; every command's
    /// CanExecute is then re-evaluated.
    /// </summary>
    private void Notify()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        RefreshCommands();
    }
    /// <summary>
    /// Clearing the active flag makes CanView false, and the generation bump discards pending
    /// results; row sources are invalidated and the candidate list emptied.
    /// </summary>
    public void Dispose()
    {
        _active = false; _generation++;
        _authorization.Changed -= AuthorizationChanged;
        foreach (var row in Rows) row.InvalidateSources();
        Accounts.Clear(); _selectedAccount = null; IsLoaded = false;
        Notify();
    }
}
