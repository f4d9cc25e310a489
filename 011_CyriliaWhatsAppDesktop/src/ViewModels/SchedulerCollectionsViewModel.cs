/*
 * Runs an editor for scheduler account collections. It loads the collection catalog and the
 * account targets from the scheduler store, fills an editable draft of one collection with a
 * selectable member list, and saves the draft back guarded by an 8-byte row version. An epoch
 * counter tags each load and save, so results that arrive after a close, a reload or a loss of
 * access are dropped. Every state change goes through Notify, which raises a blanket property
 * change and re-evaluates all eight commands. Leaving with unsaved edits asks for a discard
 * confirmation, and a successful save or "use" raises SelectionConfirmed and closes the editor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class SchedulerCollectionsViewModel : INotifyPropertyChanged, System.IDisposable
{
    private readonly ISchedulerStore _store;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly string _operator;
    private readonly ILogger _logger;
    private bool _disposed;
    private SchedulerAccountCollectionRecord? _original;
    private long? _id;
    private byte[]? _version;
    /// <summary>
    /// Incremented by each load, close and loss of access; async work captures it and checks
    /// Current before touching state.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// _blocked is set after a conflict, an unknown save outcome, a missing requested id or a save,
    /// and it disables switch, revert and save until Fill resets it. _unknownCreate stays true when
    /// a create's outcome is lost, which makes Validation report Unknown for new drafts.
    /// </summary>
    private bool _loaded, _blocked, _unknownCreate, _reloadPending, _enabled;
    private IReadOnlyList<SchedulerTargetOption> _targets = System.Array.Empty<SchedulerTargetOption>();
    private string _name = "", _search = "";
    /// <summary>
    /// IsDirty compares a fresh Capture to this snapshot, so record equality over name, enabled
    /// flag and sorted id string decides dirtiness.
    /// </summary>
    private Draft _baseline = new("", false, "");
    public ObservableCollection<SchedulerAccountCollectionRecord> Collections { get; } = new();
    public ObservableCollection<SchedulerCollectionMemberChoice> Members { get; } = new();
    public SchedulerCollectionsViewModel(ISchedulerStore store, string operatorName, IOperationalAuthorizationPolicy authorization, ILogger? logger = null)
    {
        _store = store; _operator = operatorName; _authorization = authorization; _logger = logger ?? NullLogger.Instance;
        VisibleMembers = CollectionViewSource.GetDefaultView(Members);
        // An empty search shows every row; otherwise a case-insensitive substring match on name or
        // number keeps the row, e.g. "55" matches number "+1 555 0100".
        VisibleMembers.Filter = value => value is SchedulerCollectionMemberChoice row && (_search.Length == 0 ||
            row.Name.IndexOf(_search, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            row.Number.IndexOf(_search, System.StringComparison.OrdinalIgnoreCase) >= 0);
        NewCommand = new RelayCommand(_ => Fill(null), _ => CanSwitch);
        RevertCommand = new RelayCommand(_ => Fill(_original), _ => CanEdit && IsDirty && !_blocked);
        CloseCommand = new RelayCommand(_ => RequestLeave(false), _ => IsOpen && !IsBusy && !PendingDiscard);
        ReloadCommand = new RelayCommand(_ => RequestLeave(true), _ => IsOpen && CanManage && !IsBusy && !PendingDiscard);
        KeepCommand = new RelayCommand(_ => { PendingDiscard = false; Notify(); });
        UseCommand = new RelayCommand(_ => ConfirmSelection(_original!, false), _ => CanSwitch && _original is not null);
        // Discard either reloads the current id or closes, depending on which leave request raised
        // the prompt.
        DiscardCommand = new AsyncRelayCommand(async () => { PendingDiscard = false; if (_reloadPending) await LoadAsync(_id); else CloseCore(); }, () => PendingDiscard && !IsBusy);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave, authorization, OperationalOperation.ManageScheduler);
        // Removed in Dispose; losing access wipes all loaded state.
        _authorization.Changed += AccessChanged;
    }
    public ICollectionView VisibleMembers { get; }
    public bool CanManage => !_disposed && _authorization.Authorize(OperationalOperation.ManageScheduler).Allowed;
    public bool IsOpen { get; private set; }
    public bool IsBusy { get; private set; }
    public bool IsLoaded => _loaded;
    /// <summary>
    /// Uses the filtered view, so this is also true when the search hides every row.
    /// </summary>
    public bool IsEmpty => _loaded && !IsBusy && VisibleMembers.IsEmpty;
    public bool PendingDiscard { get; private set; }
    public bool CanEdit => IsOpen && CanManage && _loaded && !IsBusy && !PendingDiscard;
    public bool CanSwitch => CanEdit && !IsDirty && !_blocked;
    public bool IsDirty => _loaded && Capture() != _baseline;
    public bool IsNew => _id is null;
    public long? EditingId => _id;
    public string? Status { get; private set; }
    public string? LoadError { get; private set; }
    public string Title => IsNew ? SchedulerCollectionsText.New : SchedulerCollectionsText.Edit;
    public string SelectedCount => string.Format(CultureInfo.CurrentCulture, SchedulerCollectionsText.SelectedCount, Members.Count(row => row.IsSelected));
    /// <summary>
    /// Checks in order: unknown create, blank name, nothing selected, then a selected member that
    /// is no longer available; the empty string means valid, which CanSave requires.
    /// </summary>
    public string Validation => _id is null && _unknownCreate ? SchedulerCollectionsText.Unknown : string.IsNullOrWhiteSpace(_name) ? SchedulerCollectionsText.NameRequired :
        Members.All(row => !row.IsSelected) ? SchedulerCollectionsText.MemberRequired :
        Members.Any(row => row.IsSelected && !row.IsAvailable) ? SchedulerCollectionsText.Unavailable : "";
    /// <summary>
    /// An existing collection can only be saved with an 8-byte row version; a new one needs none.
    /// </summary>
    public bool CanSave => CanEdit && IsDirty && !_blocked && Validation.Length == 0 && (_id is null || _version is { Length: 8 });
    public SchedulerAccountCollectionRecord? SelectedCollection
    {
        get => _original;
        // Ignored while the draft is dirty or blocked, for the same id, or for a row not in
        // Collections; null starts a new draft.
        set { if (CanSwitch && value?.SchedulerAccountCollectionId != _original?.SchedulerAccountCollectionId && (value is null || Collections.Contains(value))) Fill(value); }
    }
    public string DisplayName { get => _name; set { if (CanEdit) { _name = value ?? ""; Notify(); } } }
    public bool IsEnabled { get => _enabled; set { if (CanEdit) { _enabled = value; Notify(); } } }
    /// <summary>
    /// Not gated by CanEdit, since it only filters the view.
    /// </summary>
    public string Search { get => _search; set { _search = value ?? ""; VisibleMembers.Refresh(); Notify(); } }
    public RelayCommand NewCommand { get; }
    public RelayCommand RevertCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand ReloadCommand { get; }
    public RelayCommand KeepCommand { get; }
    public RelayCommand UseCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public event System.Action<SchedulerAccountCollectionRecord>? SelectionConfirmed;
    public event PropertyChangedEventHandler? PropertyChanged;
    public async Task OpenAsync(long? id = null) { if (!CanManage || IsBusy) return; IsOpen = true; PendingDiscard = false; await LoadAsync(id); }
    private async Task LoadAsync(long? id)
    {
        // Pre-increment claims a new epoch, so any in-flight load or save becomes stale.
        var epoch = ++_epoch;
        IsBusy = true; _loaded = false; Status = LoadError = null; Notify();
        try
        {
            // Both reads start before awaiting so they run concurrently; a failure in either
            // surfaces through WhenAll into the catch.
            var catalogTask = _store.ReadCollectionsAsync(default);
            var accountsTask = _store.ReadAccountTargetsAsync(default);
            await Task.WhenAll(catalogTask, accountsTask);
            if (!Current(epoch)) return;
            Collections.Clear();
            foreach (var row in await catalogTask) Collections.Add(row);
            _targets = await accountsTask;
            // A null id matches no row, so Fill produces a new draft.
            var selected = Collections.SingleOrDefault(row => row.SchedulerAccountCollectionId == id);
            Fill(selected);
            // Fill(null) cleared _id, so it is restored here and blocked with Missing status
            // rather than silently becoming a new draft.
            if (id is not null && selected is null) { _id = id; _blocked = true; Status = SchedulerCollectionsText.Missing; }
            _loaded = true;
        }
        catch (System.Exception ex) { if (Current(epoch)) { Collections.Clear(); ClearMembers(); _id = id; LoadError = SchedulerCollectionsText.LoadFailed; _logger.LogWarning(ex, "Scheduler collection catalog load failed"); } }
        finally { if (Current(epoch)) { IsBusy = false; Notify(); } }
    }
    private void Fill(SchedulerAccountCollectionRecord? row)
    {
        // The row version is copied into a new array, so the draft and the save command hold their
        // own bytes.
        _original = row; _id = row?.SchedulerAccountCollectionId; _version = row?.RowVersion.ToArray();
        _name = row?.DisplayName ?? ""; _enabled = row?.IsEnabled ?? false; _search = ""; _blocked = false; Status = null;
        ClearMembers();
        var selected = new HashSet<long>(row?.NotificationAccountIds ?? System.Array.Empty<long>());
        // Each target becomes an available member, selected when the record lists it; the lambda
        // lets each row check CanEdit live.
        foreach (var option in _targets) AddMember(new(option.NotificationAccountId, option.AccountName, option.AccountNumber, true, selected.Contains(option.NotificationAccountId), () => CanEdit));
        // Record ids with no matching target are kept as selected, unavailable rows showing the id
        // as number, so Validation flags them; e.g. ids {4,9} with targets {4} add 9 this way.
        foreach (var id in selected.Where(id => Members.All(member => member.Id != id))) AddMember(new(id, SchedulerCollectionsText.UnavailableAccount, id.ToString(CultureInfo.InvariantCulture), false, true, () => CanEdit));
        // Taken after the members are added, so a freshly filled draft is not dirty.
        _baseline = Capture(); Notify();
    }
    private async Task SaveAsync()
    {
        if (!CanSave) return;
        // Captured without incrementing; a close or reload during the save makes its result stale.
        var epoch = _epoch;
        bool creating = _id is null;
        long? id = _id;
        var command = new SaveSchedulerAccountCollectionCommand(id, _name.Trim(), _enabled,
            Members.Where(row => row.IsSelected).Select(row => row.Id).ToArray(), _operator, _version?.ToArray());
        // Set before the call, so if a create's outcome is lost to an exception the new draft
        // reports Unknown and cannot be saved again.
        IsBusy = true; Status = null; if (creating) _unknownCreate = true; Notify();
        try
        {
            var result = await _store.SaveCollectionAsync(command, default);
            // Cleared before the epoch check, because an explicit failure means nothing was
            // created even if the editor has moved on.
            if (!result.Succeeded && creating) _unknownCreate = false;
            if (!Current(epoch)) return;
            if (result.ConcurrencyConflict) { _blocked = true; Status = SchedulerCollectionsText.Conflict; return; }
            if (!result.Succeeded) { Status = SchedulerCollectionsText.SaveFailed; return; }
            // A success without a positive id or an 8-byte version is treated as an unknown
            // outcome.
            if (result.ScheduledJobId is not > 0 || result.RowVersion is not { Length: 8 }) { _blocked = true; Status = SchedulerCollectionsText.Unknown; return; }
            _id = result.ScheduledJobId; _version = result.RowVersion.ToArray();
            if (creating) _unknownCreate = false;
            // Stays blocked until the catalog confirms the save; Fill clears it on success.
            _blocked = true;
            IReadOnlyList<SchedulerAccountCollectionRecord> rows;
            try { rows = await _store.ReadCollectionsAsync(default); }
            catch (System.Exception ex) { if (Current(epoch)) { Status = SchedulerCollectionsText.SavedReloadFailed; _logger.LogWarning(ex, "Scheduler collection saved but catalog refresh failed"); } return; }
            if (!Current(epoch)) return;
            var saved = rows.SingleOrDefault(row => row.SchedulerAccountCollectionId == _id);
            // The refreshed row must match the new version and every saved field; member ids are
            // compared sorted, so order does not matter, and any mismatch leaves the editor
            // blocked.
            if (saved is null || !saved.RowVersion.SequenceEqual(_version!) || saved.DisplayName != command.DisplayName || saved.IsEnabled != command.IsEnabled ||
                !saved.NotificationAccountIds.OrderBy(id => id).SequenceEqual(command.NotificationAccountIds.OrderBy(id => id)))
            { Status = SchedulerCollectionsText.SavedReloadFailed; return; }
            Collections.Clear(); foreach (var row in rows) Collections.Add(row);
            Fill(saved); ConfirmSelection(saved, true);
        }
        catch (System.ArgumentException) { if (creating) _unknownCreate = false; if (Current(epoch)) Status = SchedulerCollectionsText.ValidationFailed; }
        catch (System.Exception ex) { if (Current(epoch)) { _blocked = true; Status = creating ? SchedulerCollectionsText.Unknown : SchedulerCollectionsText.SaveFailed; _logger.LogWarning(ex, "Scheduler collection save outcome requires review"); } }
        finally { if (Current(epoch)) { IsBusy = false; Notify(); } }
    }
    /// <summary>
    /// With unsaved edits this only raises the prompt; _reloadPending tells Discard whether to
    /// reload or close.
    /// </summary>
    private void RequestLeave(bool reload) { _reloadPending = reload; if (IsDirty) { PendingDiscard = true; Notify(); } else if (reload) _ = LoadAsync(_id); else CloseCore(); }
    /// <summary>
    /// The epoch bump drops any pending load or save result.
    /// </summary>
    private void CloseCore() { _epoch++; IsOpen = false; PendingDiscard = false; Notify(); }
    /// <summary>
    /// Runs on every authorization change but acts only once access is gone; Dispose reuses it,
    /// with _disposed making CanManage false.
    /// </summary>
    private void AccessChanged(object? sender, System.EventArgs args) { if (CanManage) return; _epoch++; IsOpen = IsBusy = PendingDiscard = _loaded = false; Collections.Clear(); ClearMembers(); _targets = System.Array.Empty<SchedulerTargetOption>(); _original = null; _id = null; _version = null; _name = _search = ""; _enabled = false; LoadError = Status = null; Notify(); }
    private void ConfirmSelection(SchedulerAccountCollectionRecord row, bool saved) { Status = saved ? SchedulerCollectionsText.Saved : SchedulerCollectionsText.Selected; IsOpen = false; SelectionConfirmed?.Invoke(row); Notify(); }
    /// <summary>
    /// A result counts only if no newer operation started and access is still allowed.
    /// </summary>
    private bool Current(long epoch) => epoch == _epoch && CanManage;
    /// <summary>
    /// Selected ids are sorted and joined, e.g. picking 9 then 4 gives "4,9", so selection order
    /// does not affect dirtiness.
    /// </summary>
    private Draft Capture() => new(_name, _enabled, string.Join(",", Members.Where(row => row.IsSelected).Select(row => row.Id).OrderBy(id => id)));
    private void AddMember(SchedulerCollectionMemberChoice member) { Members.Add(member); member.PropertyChanged += MemberChanged; }
    private void MemberChanged(object? sender, PropertyChangedEventArgs args) => Notify();
    /// <summary>
    /// Unsubscribes before clearing so removed rows no longer trigger Notify.
    /// </summary>
    private void ClearMembers() { foreach (var member in Members) member.PropertyChanged -= MemberChanged; Members.Clear(); }
    /// <summary>
    /// A null property name tells bindings that all properties changed.
    /// </summary>
    private void Notify() { PropertyChanged?.Invoke(this, new(null!));
        foreach (var command in new RelayCommand?[] { NewCommand, RevertCommand, CloseCommand, ReloadCommand, KeepCommand, UseCommand }) command?.RaiseCanExecuteChanged();
        SaveCommand?.RaiseCanExecuteChanged(); DiscardCommand?.RaiseCanExecuteChanged(); }
    /// <summary>
    /// SaveCommand is the only command disposed here.
    /// </summary>
    public void Dispose() { _disposed = true; AccessChanged(this, System.EventArgs.Empty); _authorization.Changed -= AccessChanged; foreach (var command in new System.IDisposable[] { SaveCommand }) command.Dispose(); ClearMembers(); }
    private sealed record Draft(string Name, bool Enabled, string Members);
}
