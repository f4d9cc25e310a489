/*
 * Runs the WhatsApp groups screen. It reads locally stored groups from the store and provider
 * sessions and their live groups from the session client, then syncs live groups into the store.
 * Each live row is paired with its local configuration so the view can filter, select and edit
 * groups and their members. Selecting a session, a provider group or a local group starts an
 * unawaited load. Each async read captures _accessVersion plus a per-kind counter and drops its
 * result if either moved, or if permission or presentation lapsed, before it resumes. Busy flags
 * and load counters feed IsWorking, which gates the commands' can-execute checks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Desktop.Presentation.Groups;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop.ViewModels
{
    /// <summary>
    /// View model bound by the groups screen; all state lives in the private fields declared near
    /// the end of the class, and property setters start the reloads that keep the dependent
    /// collections consistent.
    /// </summary>
    public sealed class GroupsViewModel : INotifyPropertyChanged
  {
        /// <summary>
        /// Generation counter for daily-entry link reads. It is bumped by each load start, by a
        /// SelectedGroup change, by InvalidateReads and by a change in daily-rule permission, so a
        /// read that finishes after any of these is discarded.
        /// </summary>
        private int _dailyLoad;
    public GroupAccountLinksModel AccountLinks { get; set; }
    /// <summary>
    /// Rereads every group from the store but copies only LinkedAccountCount onto the existing row
    /// with the same id, instead of rebuilding Groups, so selection and unsaved drafts stay intact.
    /// If the id is missing from either the store result or Groups, nothing changes.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshLinkedAccountCountAsync(long groupId)
    {
      // Captured before the await so the check after it can tell whether an invalidation happened
      // in between.
      long access = _accessVersion;
      if (!IsReadCurrent(access)) return;
      try
      {
        System.Collections.Generic.IReadOnlyList<WhatsAppGroupManagementItem> groups =
          await _store.ReadGroupsAsync(default).ConfigureAwait(true);
        if (!IsReadCurrent(access)) return;
        WhatsAppGroupManagementItem current = groups.FirstOrDefault(group => group.WhatsAppGroupId == groupId);
        if (current != null) Groups.FirstOrDefault(group => group.WhatsAppGroupId == groupId)?.UpdateLinkedAccountCount(current.LinkedAccountCount);
      }
      catch (System.Exception exception)
      {
        // A failure is reported and logged only while the read is still current; failures of
        // invalidated reads are swallowed.
        if (IsReadCurrent(access))
        {
          ErrorMessage = Presentation.Resources.ReplacementText.GR07CountFailed;
          _logger.LogWarning(exception, "Enabled group link metadata could not be reread");
        }
      }
    }
    public TemplateBindingEditorViewModel DeliverySettings { get; set; }
    public DailyEntryRulesViewModel DailyEntryRules { get; set; }
    public IDailyEntryRulesWorkspace DailyEntryWorkspace { get; set; }
    /// <summary>
    /// Always holds links of LoadedDailyEntryGroupId or nothing; it is cleared whenever
    /// SelectedGroup changes or reads are invalidated.
    /// </summary>
    public ObservableCollection<DailyEntryRulesContext> DailyEntryLinks { get; } = new();
    /// <summary>
    /// Set only after a successful, still-current load and reset to null everywhere the links are
    /// cleared, so consumers can tell whether DailyEntryLinks belong to the selected group.
    /// </summary>
    public long? LoadedDailyEntryGroupId { get; private set; }
    /// <summary>
    /// Reads the daily-entry links for the group selected at call time and fills DailyEntryLinks
    /// only if nothing changed while awaiting the workspace.
    /// </summary>
    public async Task LoadDailyEntryLinksAsync()
    {
      // Pre-incremented so each call owns one generation. For example, if this call takes version
      // 3 and the user then picks another group, the SelectedGroup setter moves _dailyLoad to 4
      // and this result is dropped.
      int version = ++_dailyLoad;
      long access = _accessVersion;
      GroupRowEditor group = SelectedGroup;
      // Cleared before the early return so links of a previous group never stay visible when the
      // new load is refused.
      DailyEntryLinks.Clear();
      LoadedDailyEntryGroupId = null;
      if (group == null || DailyEntryWorkspace == null || !CanUseDailyRules || !IsReadCurrent(access)) return;
      try
      {
        System.Collections.Generic.IReadOnlyList<DailyEntryRulesContext> links =
          await DailyEntryWorkspace.ReadGroupLinksAsync(group.WhatsAppGroupId, default);
        // The group check is by reference, so even a rebuilt row for the same group id makes the
        // result stale.
        if (version != _dailyLoad || group != SelectedGroup || !IsReadCurrent(access) ||
          !CanUseDailyRules) return;
        LoadedDailyEntryGroupId = group.WhatsAppGroupId;
        foreach (DailyEntryRulesContext link in links) DailyEntryLinks.Add(link);
      }
      catch
      {
        // Only the latest current load may set the error; older failures are ignored.
        if (version == _dailyLoad && IsReadCurrent(access))
          ErrorMessage = "تعذّر قراءة روابط اليومية. راجع صلاحية القوالب وأعد فتح الإعدادات.";
      }
    }

        /// <summary>
        /// Builds the model without a session client, logger or authorization policy; provider
        /// features then fall back to cached local groups.
        /// </summary>
        public GroupsViewModel(IGroupManagementStore store, IUserDialogService dialogs = null)
      : this(store, null, dialogs, null, null) { }

        /// <summary>
        /// Null optional services are replaced by null-object or permissive instances, so the rest
        /// of the class never checks them for null.
        /// </summary>
        public GroupsViewModel(IGroupManagementStore store, IWhatsAppProviderSessionClient providerClient,
            IUserDialogService dialogs = null, ILogger<GroupsViewModel> logger = null,
            IOperationalAuthorizationPolicy authorization = null)
    {
      _store = store;
      _providerClient = providerClient;
      _dialogs = dialogs ?? NullUserDialogService.Instance;
      _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<GroupsViewModel>.Instance;
      _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
      // Permission snapshots let AuthorizationChanged react only when a grant actually flips.
      _manageGroupsGranted = CanView;
      _dailyRulesGranted = CanUseDailyRules;
      _authorization.Changed += AuthorizationChanged;
      // Every store-facing command is bound to the ManageGroups operation with Deny as the
      // callback for a refused decision, and is also disabled while IsWorking is true.
      RefreshCommand = new AsyncRelayCommand(
          () => LoadAsync(default), () => !IsWorking, _authorization,
          OperationalOperation.ManageGroups, Deny);
      SaveGroupCommand = new AsyncRelayCommand(
          () => SaveGroupAsync(default), () => SelectedGroup != null && !IsWorking, _authorization, OperationalOperation.ManageGroups, Deny);
      AddMemberCommand = new AsyncRelayCommand(
          () => AddMemberAsync(default), () => SelectedGroup != null && !IsWorking, _authorization, OperationalOperation.ManageGroups, Deny);
      DeleteMemberCommand = new AsyncRelayCommand(
          async () => await DeleteMemberAsync(), () => SelectedMember != null && !IsWorking,
          _authorization, OperationalOperation.ManageGroups, Deny);
      SyncSelectedGroupCommand = new AsyncRelayCommand(
          () => SyncSelectedProviderGroupAsync(default), () => SelectedProviderGroup != null && !IsWorking,
          _authorization, OperationalOperation.ManageGroups, Deny);
      // Clearing filters only touches view state, so this command has no authorization or
      // can-execute guard.
      ClearProviderGroupFiltersCommand = new RelayCommand(
          _ => ClearProviderGroupFilters());
    }

        public ObservableCollection<GroupRowEditor> Groups { get; } = new();
        public ObservableCollection<GroupMemberEditor> Members { get; } = new();
        public ObservableCollection<ProviderWhatsAppSession> ProviderSessions { get; } = new();
        public ObservableCollection<ProviderGroupRow> ProviderGroups { get; } = new();
        /// <summary>
        /// Subset of ProviderGroups that passes the search text and category filter; rebuilt in
        /// ApplyProviderGroupFilter.
        /// </summary>
        public ObservableCollection<ProviderGroupRow> FilteredProviderGroups { get; } = new();
        public ObservableCollection<ProviderGroupParticipantRow> ProviderParticipants { get; } = new();
        /// <summary>
        /// Local groups whose ProviderGroupId matches no row currently in ProviderGroups; rebuilt
        /// in ReconcileGroups.
        /// </summary>
        public ObservableCollection<GroupRowEditor> UnlinkedGroups { get; } = new();
        /// <summary>
        /// Policy values 0, 1 and 2 are the numbers carried by GroupRowEditor.AutoReplyPolicy and
        /// sent on save.
        /// </summary>
        public IReadOnlyList<GroupPolicyOption> AutoReplyPolicies { get; } = new[]
        {
            new GroupPolicyOption(0, "معطّل"),
            new GroupPolicyOption(1, "كل الأعضاء"),
            new GroupPolicyOption(2, "أعضاء محددون")
        };
        /// <summary>
        /// The keys here are the exact strings matched in MatchesProviderGroupFilter; any other key
        /// shows every group.
        /// </summary>
        public IReadOnlyList<ProviderGroupFilterOption> ProviderGroupFilters { get; } = new[]
        {
            new ProviderGroupFilterOption("all", "كل المجموعات"),
            new ProviderGroupFilterOption("configured", Presentation.Resources.ReplacementText.GroupConfigured),
            new ProviderGroupFilterOption("unconfigured", Presentation.Resources.ReplacementText.GroupNotConfigured),
            new ProviderGroupFilterOption("can-send", "متاحة للإرسال"),
            new ProviderGroupFilterOption("read-only", "للقراءة فقط"),
            new ProviderGroupFilterOption("live", Presentation.Resources.ReplacementText.GroupLiveSource),
            new ProviderGroupFilterOption("cached", Presentation.Resources.ReplacementText.GroupSavedSource)
        };
        public AsyncRelayCommand RefreshCommand { get; }
        public AsyncRelayCommand SaveGroupCommand { get; }
        public AsyncRelayCommand AddMemberCommand { get; }
        public AsyncRelayCommand DeleteMemberCommand { get; }
        public AsyncRelayCommand SyncSelectedGroupCommand { get; }
        public RelayCommand ClearProviderGroupFiltersCommand { get; }

        /// <summary>
        /// Raises the derived properties too, because IsWorking, CanEditDetails and the empty flags
        /// are computed from this flag and the view would not refresh them otherwise.
        /// </summary>
        public bool IsBusy
        {
            get => _busy;
            private set
            {
                if (_busy == value) return;
                _busy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(CanEditDetails));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsProviderFilterEmpty));
                RefreshCommands();
            }
        }
        public bool IsProviderBusy
        {
            get => _providerBusy;
            private set
            {
                if (_providerBusy == value) return;
                _providerBusy = value;
                OnPropertyChanged(nameof(IsProviderBusy));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(CanEditDetails));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsProviderFilterEmpty));
                RefreshCommands();
            }
        }
        /// <summary>
        /// True while any store or provider load, member load, delete confirmation or member save
        /// is running; every command's can-execute depends on it.
        /// </summary>
        public bool IsWorking => IsBusy || IsProviderBusy || IsProviderListLoading ||
          _providerDetailsLoads > 0 || _confirmingDelete || _loadingMembers || Members.Any(x => x.IsSaving);
        public bool IsProviderListLoading => _providerListLoads > 0;
        public bool CanEditDetails => !IsWorking;
        /// <summary>
        /// Requires _loaded so an unloaded or invalidated screen does not claim that there are no
        /// groups.
        /// </summary>
        public bool IsEmpty => _loaded && !IsWorking && ProviderGroups.Count == 0;
        /// <summary>
        /// Distinguishes an empty filter result from an empty source list, so the view can offer
        /// clearing filters.
        /// </summary>
        public bool IsProviderFilterEmpty => _loaded && !IsWorking &&
          ProviderGroups.Count > 0 && FilteredProviderGroups.Count == 0;
        public bool HasSelection => SelectedGroup != null;
        public bool HasProviderSelection => SelectedProviderGroup != null;
        public bool HasLocalConfiguration => SelectedGroup != null;
        public bool HasProviderGroups => ProviderGroups.Count > 0;
        public bool HasProviderParticipants => ProviderParticipants.Count > 0;
        public bool HasUnlinkedGroups => UnlinkedGroups.Count > 0;
        /// <summary>
        /// With 10 provider groups and 3 passing the filter, the label shows 3 and 10.
        /// </summary>
        public string ProviderGroupCountLabel => $"{FilteredProviderGroups.Count} معروضة من أصل {ProviderGroups.Count}";
        /// <summary>
        /// Null is stored as an empty string, and an ordinally equal value returns early so the
        /// filter is not rerun.
        /// </summary>
        public string ProviderGroupSearchText
        {
            get => _providerGroupSearchText;
            set
            {
                string normalized = value ?? "";
                if (string.Equals(_providerGroupSearchText, normalized, StringComparison.Ordinal)) return;
                _providerGroupSearchText = normalized;
                OnPropertyChanged(nameof(ProviderGroupSearchText));
                ApplyProviderGroupFilter();
            }
        }
        /// <summary>
        /// Blank or null values become "all", matching the default branch of
        /// MatchesProviderGroupFilter.
        /// </summary>
        public string ProviderGroupFilter
        {
            get => _providerGroupFilter;
            set
            {
                string normalized = string.IsNullOrWhiteSpace(value) ? "all" : value;
                if (string.Equals(_providerGroupFilter, normalized, StringComparison.Ordinal)) return;
                _providerGroupFilter = normalized;
                OnPropertyChanged(nameof(ProviderGroupFilter));
                ApplyProviderGroupFilter();
            }
        }
        /// <summary>
        /// Bumping _sessionVersion makes any in-flight group load for the previous session discard
        /// its result. The new load is not awaited, and its exceptions are caught inside
        /// LoadProviderGroupsAsync.
        /// </summary>
        public ProviderWhatsAppSession SelectedProviderSession
        {
            get => _selectedProviderSession;
            set
            {
                if (Equals(_selectedProviderSession, value)) return;
                _selectedProviderSession = value;
                _sessionVersion++;
                OnPropertyChanged(nameof(SelectedProviderSession));
                _ = LoadProviderGroupsAsync(value, default);
            }
        }
        /// <summary>
        /// A provider selection replaces any unlinked selection, selects the local configuration
        /// with the same provider id (null when none), and starts the participant load for the new
        /// row.
        /// </summary>
        public ProviderGroupRow SelectedProviderGroup
        {
            get => _selectedProviderGroup;
            set
            {
                // Reference equality means a rebuilt row with the same Id counts as a new
                // selection and reloads its participants.
                if (ReferenceEquals(_selectedProviderGroup, value)) return;
                _selectedProviderGroup = value;
                _selectedUnlinkedGroup = null;
                OnPropertyChanged(nameof(SelectedProviderGroup)); OnPropertyChanged(nameof(SelectedUnlinkedGroup));
                OnPropertyChanged(nameof(HasProviderSelection));
                SelectLocalConfiguration(value?.Id);
                _ = LoadProviderGroupDetailsAsync(value, default);
                RefreshCommands();
            }
        }
        /// <summary>
        /// Selecting an unlinked local group clears the provider selection through its backing
        /// field, not its setter. Otherwise SelectLocalConfiguration would reset SelectedGroup and
        /// a participant load would start; setting null only clears this selection.
        /// </summary>
        public GroupRowEditor SelectedUnlinkedGroup
        {
            get => _selectedUnlinkedGroup;
            set
            {
                if (ReferenceEquals(_selectedUnlinkedGroup, value)) return;
                _selectedUnlinkedGroup = value; OnPropertyChanged(nameof(SelectedUnlinkedGroup));
                if (value == null) return;
                _selectedProviderGroup = null; OnPropertyChanged(nameof(SelectedProviderGroup));
                OnPropertyChanged(nameof(HasProviderSelection));
                ProviderParticipants.Clear(); OnPropertyChanged(nameof(HasProviderParticipants));
                SelectedGroup = value;
            }
        }
        public string ErrorMessage
        {
            get => _error;
            private set { _error = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }
        public string StatusMessage
        {
            get => _status;
            private set { _status = value; OnPropertyChanged(nameof(StatusMessage)); }
        }
        /// <summary>
        /// Changing the selected local group orphans in-flight daily-entry reads, clears their
        /// links and starts a member load; a null value only clears the members.
        /// </summary>
        public GroupRowEditor SelectedGroup
        {
            get => _selected;
            set
            {
                if (ReferenceEquals(_selected, value)) return;
                _selected = value;
                _dailyLoad++;
                LoadedDailyEntryGroupId = null;
                DailyEntryLinks.Clear();
                OnPropertyChanged(nameof(SelectedGroup));
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(HasLocalConfiguration));
                _ = LoadDetailsAsync(value?.WhatsAppGroupId, default);
                RefreshCommands();
            }
        }
        public GroupMemberEditor SelectedMember
        {
            get => _selectedMember;
            set
            {
                if (ReferenceEquals(_selectedMember, value)) return;
                _selectedMember = value;
                OnPropertyChanged(nameof(SelectedMember));
                RefreshCommands();
            }
        }
        public string NewOriginalPhone
        {
            get => _originalPhone;
            set { _originalPhone = value ?? ""; OnPropertyChanged(nameof(NewOriginalPhone)); }
        }
        public string NewNormalizedPhone
        {
            get => _normalizedPhone;
            set { _normalizedPhone = value ?? ""; OnPropertyChanged(nameof(NewNormalizedPhone)); }
        }

        /// <summary>
        /// Loads only once. After InvalidateReads resets _loaded, the next call reloads.
        /// </summary>
        public async Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
        {
            if (!_loaded)
                await LoadAsync(cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Skips the load when one is already running, viewing is not allowed or presentation is
        /// suspended. Local groups are read before provider sessions so live rows can be matched to
        /// their local configuration.
        /// </summary>
        private async Task LoadAsync(CancellationToken cancellationToken)
        {
            if (IsBusy || !CanView || !_presentationActive) return;
            long access = _accessVersion;
            IsBusy = true;
            ErrorMessage = null; StatusMessage = null;
            try
            {
                await ReloadGroupsCoreAsync(cancellationToken).ConfigureAwait(true);
                if (!IsReadCurrent(access)) return;
                await ReloadProviderSessionsCoreAsync(cancellationToken).ConfigureAwait(true);
                if (!IsReadCurrent(access)) return;
                _loaded = true;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsProviderFilterEmpty));
            }
            catch (Exception ex)
            {
                // On a current failure, local groups are shown as cached provider rows. The
                // message depends on whether any local groups exist, for example 4 saved groups
                // yield a status naming 4.
                if (!IsReadCurrent(access)) return;
                LoadCachedProviderGroups();
                SelectedProviderGroup = ProviderGroups.FirstOrDefault();
                ErrorMessage = Groups.Count == 0 ? "تعذر تحميل مجموعات WhatsApp." : Presentation.Resources.ReplacementText.GroupsFallback;
                StatusMessage = Groups.Count == 0
                    ? null
                    : $"تم عرض {Groups.Count} مجموعة محفوظة محليًا، ويمكن إعادة المحاولة من زر التحديث.";
                // The message chosen above is passed to Failure, whose returned display text
                // replaces ErrorMessage.
                ErrorMessage = Failure(
                    ex,
                    "GROUPS_LOAD_FAILED",
                    ErrorMessage,
                    "تحقق من اتصال Belritra ثم أعد المحاولة.");
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Rebuilds Groups from the store but keeps dirty rows as the same objects, so unsaved
        /// edits survive a reload. Duplicate WhatsAppGroupId values among dirty rows would make
        /// ToDictionary throw.
        /// </summary>
        private async Task ReloadGroupsCoreAsync(CancellationToken cancellationToken)
        {
            long access = _accessVersion;
            string selectedProviderId = SelectedGroup?.ProviderGroupId;
            long? selectedGroupId = SelectedGroup?.WhatsAppGroupId;
            var drafts = Groups.Where(row => row.IsDirty)
                .ToDictionary(row => row.WhatsAppGroupId);
            var items = await _store.ReadGroupsAsync(cancellationToken).ConfigureAwait(true);
            if (!IsReadCurrent(access)) return;
            Groups.Clear();
            foreach (WhatsAppGroupManagementItem item in items)
                Groups.Add(drafts.TryGetValue(item.WhatsAppGroupId, out GroupRowEditor draft) ? draft : new GroupRowEditor(item));
            // The selection is restored by ProviderGroupId, or by WhatsAppGroupId when it has none,
            // not by reference, because the rows were just rebuilt.
            SelectedGroup = selectedProviderId == null
                ? Groups.FirstOrDefault(x => x.WhatsAppGroupId == selectedGroupId)
                : Groups.FirstOrDefault(x => string.Equals(x.ProviderGroupId, selectedProviderId, StringComparison.Ordinal));
            // Runs after the rebuild because provider rows still point at the old row objects and
            // unlinked groups must be recomputed.
            ReconcileGroups();
        }

        /// <summary>
        /// Reloads sessions, picks one, and loads that session's groups within the same awaited
        /// call, so LoadAsync finishes only after the group list is in.
        /// </summary>
        private async Task ReloadProviderSessionsCoreAsync(CancellationToken cancellationToken)
        {
            long access = _accessVersion;
            ProviderSessions.Clear();
            // Without a session client the screen can only show locally stored groups as cached
            // rows.
            if (_providerClient == null)
            {
                ErrorMessage = "اتصال Belritra غير متاح لهذه الشاشة.";
                LoadCachedProviderGroups();
                SelectedProviderGroup = ProviderGroups.FirstOrDefault();
                return;
            }
            var sessions = await _providerClient.GetSessionsAsync(cancellationToken).ConfigureAwait(true);
            if (!IsReadCurrent(access)) return;
            foreach (var session in sessions) ProviderSessions.Add(session);
            // Prefers the first session whose status is WORKING, ignoring case, otherwise the
            // first session. The backing field is set directly so the setter's unawaited load does
            // not run in parallel with the awaited one below.
            _selectedProviderSession = ProviderSessions.FirstOrDefault(x =>
              string.Equals(x.Status, "WORKING", StringComparison.OrdinalIgnoreCase)) ?? ProviderSessions.FirstOrDefault();
            _sessionVersion++;
            OnPropertyChanged(nameof(SelectedProviderSession));
            // No session at all is a status, not an error, and cached groups are shown instead.
            if (_selectedProviderSession == null)
            {
                ErrorMessage = null;
                StatusMessage = Presentation.Resources.ReplacementText.GroupsPhoneRequired;
                LoadCachedProviderGroups();
                SelectedProviderGroup = ProviderGroups.FirstOrDefault();
                return;
            }
            await LoadProviderGroupsCoreAsync(_selectedProviderSession, cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Entry point for the session setter. It wraps the core load in load counters and busy
        /// flags, and shows an error only if the failed session is still the selected one.
        /// </summary>
        private async Task LoadProviderGroupsAsync(ProviderWhatsAppSession session,
            CancellationToken cancellationToken)
        {
            if (_providerClient == null || session == null || !CanView || !_presentationActive) return;
            long access = _accessVersion;
            // A counter rather than a flag, because rapid session switches can overlap loads;
            // IsProviderListLoading stays true until the last one ends.
            _providerListLoads++;
            OnPropertyChanged(nameof(IsProviderListLoading)); RefreshWorkingState();
            IsProviderBusy = true;
            ErrorMessage = null; StatusMessage = null;
            try { await LoadProviderGroupsCoreAsync(session, cancellationToken).ConfigureAwait(true); }
            catch (Exception ex)
            {
                if (IsReadCurrent(access) && SelectedProviderSession?.Id == session.Id)
                    ErrorMessage = Failure(
                        ex,
                        "PROVIDER_GROUPS_LOAD_FAILED",
                        "تعذر جلب مجموعات الجلسة من Belritra.",
                        "تحقق من حالة الجلسة ثم أعد المحاولة.");
            }
            finally
            {
                _providerListLoads--;
                OnPropertyChanged(nameof(IsProviderListLoading));
                IsProviderBusy = false;
                RefreshWorkingState();
            }
        }

        /// <summary>
        /// Fetches live groups for a session, saves them to the store, reloads local groups, and
        /// rebuilds ProviderGroups sorted by name. It then restores the provider selection. Each
        /// await is followed by a check against both the access and session versions.
        /// </summary>
        private async Task LoadProviderGroupsCoreAsync(ProviderWhatsAppSession session,
            CancellationToken cancellationToken)
        {
            if (_providerClient == null) return;
            long access = _accessVersion;
            int sessionVersion = _sessionVersion;
            IReadOnlyList<ProviderGroup> groups;
            try
            {
                groups = await _providerClient.GetGroupsAsync(session.Id.ToString("D"),
                    cancellationToken).ConfigureAwait(true);
            }
            catch when (!IsReadCurrent(access) || sessionVersion != _sessionVersion) { return; }
            if (_selectedProviderSession?.Id != session.Id || sessionVersion != _sessionVersion ||
              !IsReadCurrent(access)) return;
            string selectedId = SelectedProviderGroup?.Id;
            ProviderGroupSyncResult sync = null;
            // An empty provider answer skips the store sync entirely, leaving stored groups
            // untouched.
            if (groups.Count > 0)
            {
              try
              {
                  sync = await _store.SyncProviderGroupsAsync(
                    groups.Select(x => new SyncProviderGroupCommand(x.Id, x.Name)).ToArray(),
                    cancellationToken).ConfigureAwait(true);
                if (!IsReadCurrent(access) || sessionVersion != _sessionVersion) return;
                await ReloadGroupsCoreAsync(cancellationToken).ConfigureAwait(true);
              }
              catch (Exception ex)
              {
                if (IsReadCurrent(access) && sessionVersion == _sessionVersion)
                  ErrorMessage = Failure(
                    ex,
                    "GROUPS_LOCAL_SYNC_FAILED",
                    Presentation.Resources.ReplacementText.GroupsCacheFailed,
                    "تحقق من قاعدة البيانات ثم أعد المحاولة.");
              }
            }
            if (!IsReadCurrent(access) || sessionVersion != _sessionVersion) return;
            ProviderGroups.Clear();
            ProviderParticipants.Clear();
            OnPropertyChanged(nameof(HasProviderParticipants));
            // Live rows are built against the freshly reloaded local groups. An empty answer falls
            // back to cached rows without clearing again, since the list was just cleared.
            if (groups.Count > 0)
                foreach (var group in groups.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    ProviderGroups.Add(new ProviderGroupRow(group, FindLocalGroup(group.Id), false));
            else LoadCachedProviderGroups(false);
            OnPropertyChanged(nameof(HasProviderGroups));
            ReconcileGroups();
            // The previous selection is kept only if its Id is still present and passes the
            // filter, otherwise the first filtered row is taken, or null when none pass.
            SelectedProviderGroup = ProviderGroups.FirstOrDefault(x =>
                string.Equals(x.Id, selectedId, StringComparison.Ordinal) &&
                FilteredProviderGroups.Contains(x)) ?? FilteredProviderGroups.FirstOrDefault();
            // Three outcomes: nothing returned (worded by whether local groups exist), fetched but
            // not saved, or fetched and saved with the Added, Updated and Unchanged counts from
            // the sync result.
            StatusMessage = groups.Count == 0
                ? (Groups.Count == 0
                    ? $"لم يُرجع Belritra مجموعات للجلسة «{session.Name}»."
                    : $"لم يُرجع Belritra مجموعات؛ تم عرض {Groups.Count} مجموعة محفوظة محليًا.")
                : sync == null
                    ? $"تم جلب {groups.Count} مجموعة من Belritra دون تحديث النسخة المحلية."
                    : $"تم جلب وحفظ {sync.Total} مجموعة: {sync.Added} جديدة، {sync.Updated} محدّثة، {sync.Unchanged} دون تغيير.";
        }

        /// <summary>
        /// Shows local groups as cached provider rows sorted by name, which participant loading and
        /// the live and cached filters treat differently from live rows.
        /// </summary>
        private void LoadCachedProviderGroups(bool clearExisting = true)
        {
            if (clearExisting) ProviderGroups.Clear();
            ProviderParticipants.Clear();
            foreach (GroupRowEditor row in Groups.OrderBy(x => x.GroupName, StringComparer.CurrentCultureIgnoreCase))
                ProviderGroups.Add(ProviderGroupRow.FromCache(row));
            OnPropertyChanged(nameof(HasProviderGroups)); OnPropertyChanged(nameof(HasProviderParticipants));
            ReconcileGroups();
        }

        /// <summary>
        /// Loads the members of a local group into Members, reusing dirty member rows so unsaved
        /// edits survive. _memberContextId records whose members are shown, so a reload of the same
        /// group keeps its rows visible until fresh data arrives.
        /// </summary>
        private async Task LoadDetailsAsync(long? id, CancellationToken cancellationToken)
        {
            int version = ++_memberLoadVersion;
            long access = _accessVersion;
            // Rows are torn down only when the group changes; unsubscribing keeps old rows from
            // still driving RefreshWorkingState.
            long? previousMemberContext = _memberContextId;
            if (previousMemberContext != id)
            {
                foreach (GroupMemberEditor member in Members)
                    member.PropertyChanged -= MemberStateChanged;
                Members.Clear();
                _memberContextId = id;
            }
            SelectedMember = null;
            // Marks members as loading only when a read is actually about to start.
            _loadingMembers = id.HasValue && IsReadCurrent(access);
            RefreshWorkingState();
            if (!id.HasValue || !IsReadCurrent(access)) return;
            try
            {
                WhatsAppGroupDetails details = await _store.ReadDetailsAsync(id.Value, cancellationToken)
                    .ConfigureAwait(true);
                // Dropped if a newer member load started, the selection moved to another group, or
                // access was invalidated.
                if (version != _memberLoadVersion || SelectedGroup?.WhatsAppGroupId != id || !IsReadCurrent(access)) return;
                if (details == null)
                {
                    ErrorMessage = Presentation.Resources.ReplacementText.GroupMissing;
                    return;
                }

                // Dirty rows are keyed by member id; duplicate ids among them would make
                // ToDictionary throw.
                var current = Members.Where(row => row.IsDirty)
                    .ToDictionary(row => row.GroupAutoReplyMemberId);
                foreach (GroupMemberEditor member in Members)
                    member.PropertyChanged -= MemberStateChanged;
                Members.Clear();
                foreach (var member in details.Members)
                {
                    // New rows get ReloadSelectedAsync as a callback, so a member editor can ask
                    // this model to reread the selected group.
                    var row = current.TryGetValue(member.GroupAutoReplyMemberId, out var changed)
                        ? changed
                        : new GroupMemberEditor(member, _store, _dialogs, ReloadSelectedAsync, _logger, _authorization);
                    row.PropertyChanged += MemberStateChanged;
                    Members.Add(row);
                }
                // Dirty rows that the store no longer returns are appended so their edits are not
                // lost. Example: dirty rows 4 and 8 with stored members 3 and 4 give 3, 4 (the
                // draft), 8 (the draft).
                foreach (var row in current.Values.Where(row =>
                    Members.All(member => member.GroupAutoReplyMemberId != row.GroupAutoReplyMemberId)))
                {
                    row.PropertyChanged += MemberStateChanged;
                    Members.Add(row);
                }
                // SelectedGroup cannot be null here because the id check above matched it.
                SelectedGroup.UpdateMemberCount(details.Members.Count);
            }
            catch (Exception ex)
            {
                if (version == _memberLoadVersion && IsReadCurrent(access))
                    ErrorMessage = Failure(
                        ex,
                        "GROUP_MEMBERS_LOAD_FAILED",
                        "تعذر تحميل أعضاء المجموعة.",
                        "حدد المجموعة ثم أعد المحاولة.");
            }
            finally { if (version == _memberLoadVersion) { _loadingMembers = false; RefreshWorkingState(); } }
        }

        /// <summary>
        /// IsSaving on any member feeds IsWorking, so a change must re-raise the working state and
        /// command availability.
        /// </summary>
        private void MemberStateChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GroupMemberEditor.IsSaving)) RefreshWorkingState();
        }

        private void RefreshWorkingState()
        {
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(CanEditDetails));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsProviderFilterEmpty));
            RefreshCommands();
        }

        /// <summary>
        /// Ordinal match on ProviderGroupId; returns null when no local group is linked, and the
        /// first match when several share an id.
        /// </summary>
        private GroupRowEditor FindLocalGroup(string providerGroupId) =>
            Groups.FirstOrDefault(x => string.Equals(x.ProviderGroupId, providerGroupId, StringComparison.Ordinal));

        /// <summary>
        /// Blank ids clear the local selection rather than searching.
        /// </summary>
        private void SelectLocalConfiguration(string providerGroupId)
        {
            SelectedGroup = string.IsNullOrWhiteSpace(providerGroupId) ? null : FindLocalGroup(providerGroupId);
        }

        /// <summary>
        /// Reattaches each provider row to its local configuration, recomputes UnlinkedGroups from
        /// the ids present in ProviderGroups, and then reapplies the filter because configured
        /// state may have changed.
        /// </summary>
        private void ReconcileGroups()
        {
            foreach (var row in ProviderGroups) row.AttachConfiguration(FindLocalGroup(row.Id));
            // Local groups with a null ProviderGroupId are unlinked, because no provider row id is
            // null in this set unless a row itself has a null Id.
            var liveIds = new HashSet<string>(ProviderGroups.Select(x => x.Id), StringComparer.Ordinal);
            UnlinkedGroups.Clear();
            foreach (var group in Groups.Where(x => !liveIds.Contains(x.ProviderGroupId)))
                UnlinkedGroups.Add(group);
            OnPropertyChanged(nameof(HasUnlinkedGroups));
            ApplyProviderGroupFilter();
        }

        /// <summary>
        /// Rebuilds FilteredProviderGroups and keeps the selected row if its Id still passes.
        /// Otherwise it picks the first visible row; the setter runs only when the row object
        /// changes, so participants are not reloaded needlessly.
        /// </summary>
        private void ApplyProviderGroupFilter()
        {
            string selectedId = SelectedProviderGroup?.Id;
            string search = ProviderGroupSearchText.Trim();
            FilteredProviderGroups.Clear();
            foreach (ProviderGroupRow group in ProviderGroups.Where(x =>
                MatchesProviderGroupFilter(x, search))) FilteredProviderGroups.Add(group);
            OnPropertyChanged(nameof(ProviderGroupCountLabel));
            OnPropertyChanged(nameof(IsProviderFilterEmpty));
            ProviderGroupRow replacement = FilteredProviderGroups.FirstOrDefault(x =>
                string.Equals(x.Id, selectedId, StringComparison.Ordinal)) ?? FilteredProviderGroups.FirstOrDefault();
            if (!ReferenceEquals(replacement, SelectedProviderGroup)) SelectedProviderGroup = replacement;
        }

        /// <summary>
        /// A non-empty, trimmed search must occur in the name (culture, case-insensitive) or in the
        /// Id (ordinal, case-insensitive). For example "sales" matches a group named "Sales Team".
        /// The row must then pass the category key.
        /// </summary>
        private bool MatchesProviderGroupFilter(ProviderGroupRow group, string search)
        {
            if (search.Length > 0 &&
              group.Name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0 &&
              group.Id.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) return false;
            // A row whose CanReceive is null passes neither can-send nor read-only unless
            // IsReadOnly is true.
            return ProviderGroupFilter switch
            {
                "configured" => group.IsConfigured,
                "unconfigured" => !group.IsConfigured,
                "can-send" => group.CanReceive == true,
                "read-only" => group.CanReceive == false || group.IsReadOnly == true,
                "live" => !group.IsCached,
                "cached" => group.IsCached,
                _ => true
            };
        }

        /// <summary>
        /// Backing fields are set directly so the filter runs once, not once per property setter.
        /// </summary>
        private void ClearProviderGroupFilters()
        {
            _providerGroupSearchText = "";
            _providerGroupFilter = "all";
            OnPropertyChanged(nameof(ProviderGroupSearchText));
            OnPropertyChanged(nameof(ProviderGroupFilter));
            ApplyProviderGroupFilter();
        }

        /// <summary>
        /// Loads participants of the selected live provider group. The version counter makes each
        /// selection own the result, and the row must still be selected under the same session when
        /// the call returns.
        /// </summary>
        private async Task LoadProviderGroupDetailsAsync(ProviderGroupRow selected, CancellationToken cancellationToken)
        {
            long access = _accessVersion;
            int version = ++_participantVersion;
            ProviderParticipants.Clear(); OnPropertyChanged(nameof(HasProviderParticipants));
            var session = SelectedProviderSession;
            // Cached rows come from local data only, so no provider call is made for them.
            if (_providerClient == null || session == null || selected == null || selected.IsCached ||
              !IsReadCurrent(access)) return;
            // Counter, like _providerListLoads, so overlapping detail loads keep IsWorking true
            // until the last one finishes.
            _providerDetailsLoads++;
            RefreshWorkingState();
            IsProviderBusy = true;
            try
            {
                ProviderGroupDetails details = await _providerClient.GetGroupAsync(session.Id.ToString("D"),
                    selected.Id, cancellationToken).ConfigureAwait(true);
                if (!IsReadCurrent(access) || version != _participantVersion || SelectedProviderSession?.Id != session.Id ||
                  !string.Equals(SelectedProviderGroup?.Id, selected.Id, StringComparison.Ordinal)) return;
                if (details == null) { ErrorMessage = "تعذر جلب تفاصيل المجموعة من Belritra."; return; }
                // Refreshes the row's own provider metadata before listing its participants.
                selected.ApplyDetails(details.Group);
                foreach (var participant in details.Participants) ProviderParticipants.Add(new ProviderGroupParticipantRow(participant));
                OnPropertyChanged(nameof(HasProviderParticipants));
            }
            catch (Exception ex)
            {
                if (IsReadCurrent(access) && version == _participantVersion)
                    ErrorMessage = Failure(
                        ex,
                        "PROVIDER_PARTICIPANTS_LOAD_FAILED",
                        "تعذر جلب مشاركي المجموعة من Belritra.",
                        "تحقق من حالة الجلسة ثم أعد المحاولة.");
            }
            finally
            {
                _providerDetailsLoads--;
                IsProviderBusy = false;
                RefreshWorkingState();
            }
        }

        /// <summary>
        /// Saves only the selected provider group into the store, then reloads local groups and
        /// links the new configuration to its provider row so it can be edited at once.
        /// </summary>
        private async Task SyncSelectedProviderGroupAsync(CancellationToken cancellationToken)
        {
            if (SelectedProviderGroup == null) return;
            // The id is captured before the await because the selection can change while the store
            // call runs.
            string providerGroupId = SelectedProviderGroup.Id;
            IsBusy = true;
            ErrorMessage = null;
            StatusMessage = null;
            try
            {
                var result = await _store.SyncProviderGroupAsync(
                    new SyncProviderGroupCommand(providerGroupId, SelectedProviderGroup.Name),
                    cancellationToken).ConfigureAwait(true);
                if (!result.Succeeded)
                {
                    ErrorMessage = Presentation.Resources.ReplacementText.GroupSyncFailed;
                    return;
                }
                // Reload first, so FindLocalGroup sees the row the store just created or updated.
                await ReloadGroupsCoreAsync(cancellationToken).ConfigureAwait(true);
                ProviderGroups.FirstOrDefault(x => string.Equals(x.Id, providerGroupId, StringComparison.Ordinal))
                    ?.AttachConfiguration(FindLocalGroup(providerGroupId));
                SelectLocalConfiguration(providerGroupId);
                StatusMessage = "تمت مزامنة المجموعة، ويمكن الآن ضبط إعدادات الرد الآلي المحلية.";
            }
            catch (Exception ex)
            {
                ErrorMessage = Failure(
                    ex,
                    "GROUP_SYNC_FAILED",
                    Presentation.Resources.ReplacementText.GroupSyncFailed,
                    "تحقق من الاتصال ثم أعد المحاولة.");
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Saves the selected group's name, enabled flag and policy using its RowVersion for
        /// optimistic concurrency. An empty or whitespace name is rejected before any store call.
        /// </summary>
        private async Task SaveGroupAsync(CancellationToken cancellationToken)
        {
            if (SelectedGroup == null) return;
            if (string.IsNullOrWhiteSpace(SelectedGroup.GroupName))
            {
                ErrorMessage = "اسم المجموعة مطلوب.";
                return;
            }
            IsBusy = true;
            ErrorMessage = null;
            StatusMessage = null;
            try
            {
                var result = await _store.UpdateGroupAsync(new UpdateWhatsAppGroupCommand(
                    SelectedGroup.WhatsAppGroupId, SelectedGroup.GroupName.Trim(),
                    SelectedGroup.IsEnabled, SelectedGroup.AutoReplyPolicy,
                    SelectedGroup.RowVersion), cancellationToken).ConfigureAwait(true);
                // On a conflict the row is reverted and groups are reloaded from the store. The
                // conflict is shown both as status and as a warning dialog, and nothing is
                // retried.
                if (result.ConcurrencyConflict)
                {
                    SelectedGroup.Revert();
                    await ReloadGroupsCoreAsync(cancellationToken).ConfigureAwait(true);
                    const string conflict = "تم تعديل المجموعة من جلسة أخرى. أُعيد تحميل أحدث البيانات ولم تُستبدل تعديلات المستخدم الآخر.";
                    StatusMessage = conflict;
                    _dialogs.ShowWarning("تعارض تعديل", conflict);
                    return;
                }
                if (!result.Succeeded)
                {
                    ErrorMessage = "تعذر حفظ المجموعة.";
                    return;
                }
                // Accepting the new row version lets the next save of this row pass the
                // concurrency check.
                SelectedGroup.Accept(result.NewRowVersion);
                StatusMessage = "تم حفظ إعدادات المجموعة.";
            }
            catch (Exception ex)
            {
                ErrorMessage = Failure(
                    ex,
                    "GROUP_SAVE_FAILED",
                    "تعذر حفظ إعدادات المجموعة.",
                    "أعد تحميل المجموعة ثم أعد المحاولة.");
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Adds a member by phone; the normalized phone is required. A blank original phone falls
        /// back to the normalized one, so " 0555 " becomes "0555" for both.
        /// </summary>
        private async Task AddMemberAsync(CancellationToken cancellationToken)
        {
            if (SelectedGroup == null || string.IsNullOrWhiteSpace(NewNormalizedPhone))
            {
                ErrorMessage = Presentation.Resources.ReplacementText.AllowPhoneRequired;
                return;
            }
            IsBusy = true;
            ErrorMessage = null;
            StatusMessage = null;
            try
            {
                var result = await _store.AddMemberAsync(new AddGroupMemberCommand(
                    SelectedGroup.WhatsAppGroupId,
                    string.IsNullOrWhiteSpace(NewOriginalPhone) ? NewNormalizedPhone.Trim() : NewOriginalPhone.Trim(),
                    NewNormalizedPhone.Trim(), true), cancellationToken).ConfigureAwait(true);
                if (!result.Succeeded)
                {
                    // A GROUP_MEMBER_EXISTS code gets its own message; every other failure code
                    // shares one.
                    ErrorMessage = result.ErrorCode == "GROUP_MEMBER_EXISTS" ? Presentation.Resources.ReplacementText.AllowAlreadyExists : Presentation.Resources.ReplacementText.AllowAddFailed;
                    return;
                }
                // Inputs are cleared only on success, so rejected numbers remain for correction.
                NewOriginalPhone = "";
                NewNormalizedPhone = "";
                await ReloadSelectedAsync().ConfigureAwait(true);
                StatusMessage = Presentation.Resources.ReplacementText.AllowAdded;
            }
            catch (Exception ex)
            {
                ErrorMessage = Failure(
                    ex,
                    "GROUP_MEMBER_ADD_FAILED",
                    Presentation.Resources.ReplacementText.AllowMemberAddFailed,
                    "راجع الرقم ثم أعد المحاولة.");
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Asks for confirmation first, then deletes using the member's RowVersion. The group,
        /// member and access version are captured before the dialog and checked after it, since the
        /// selection can change while the dialog is open.
        /// </summary>
        private async Task DeleteMemberAsync()
        {
            if (SelectedMember == null || SelectedGroup == null) return;
            var member = SelectedMember;
            long groupId = SelectedGroup.WhatsAppGroupId, access = _accessVersion;
            // The confirmation counts as work, so commands stay disabled while the dialog is open;
            // finally resets it even if the dialog throws.
            _confirmingDelete = true; RefreshWorkingState();
            bool confirmed;
            try
            {
                confirmed = await _dialogs.ConfirmAsync(
                    Presentation.Resources.ReplacementText.AllowDeleteTitle,
                    string.Format(
                        Presentation.Resources.ReplacementText.AllowDeletePrompt,
                        member.OriginalPhone)).ConfigureAwait(true);
            }
            finally { _confirmingDelete = false; RefreshWorkingState(); }
            if (!confirmed || !IsReadCurrent(access) || SelectedGroup?.WhatsAppGroupId != groupId || !Members.Contains(member)) return;
            IsBusy = true;
            ErrorMessage = null;
            StatusMessage = null;
            try
            {
                var result = await _store.DeleteMemberAsync(new DeleteGroupMemberCommand(
                    member.GroupAutoReplyMemberId, member.RowVersion), default).ConfigureAwait(true);
                // A conflict still reloads so the newer member data is shown; a plain failure
                // returns without reloading.
                if (result.ConcurrencyConflict)
                {
                    StatusMessage = "تم تعديل العضو من جلسة أخرى. أُعيد تحميل أحدث البيانات.";
                    _dialogs.ShowWarning("تعارض تعديل", StatusMessage);
                }
                else if (!result.Succeeded)
                {
                    ErrorMessage = Presentation.Resources.ReplacementText.AllowDeleteFailed;
                    return;
                }
                else
                {
                    StatusMessage = Presentation.Resources.ReplacementText.AllowDeleted;
                }
                await ReloadSelectedAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = Failure(
                    ex,
                    "GROUP_MEMBER_DELETE_FAILED",
                    Presentation.Resources.ReplacementText.AllowMemberDeleteFailed,
                    "أعد تحميل الأعضاء ثم أعد المحاولة.");
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Shared reload used after member changes and by member editors; it does nothing when no
        /// group is selected.
        /// </summary>
        private async Task ReloadSelectedAsync()
        {
            if (SelectedGroup != null)
                await LoadDetailsAsync(SelectedGroup.WhatsAppGroupId, default).ConfigureAwait(true);
        }

        /// <summary>
        /// Re-queries can-execute on every store command after any change to IsWorking or a
        /// selection.
        /// </summary>
        private void RefreshCommands()
        {
            RefreshCommand.RaiseCanExecuteChanged();
            SaveGroupCommand.RaiseCanExecuteChanged();
            AddMemberCommand.RaiseCanExecuteChanged();
            DeleteMemberCommand.RaiseCanExecuteChanged();
            SyncSelectedGroupCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Turns a refused ManageGroups decision into the displayed error text.
        /// </summary>
        private void Deny(OperationalAuthorizationDecision decision)
        {
            ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(
                _logger,
                OperationalOperation.ManageGroups,
                decision).DisplayText;
        }

        /// <summary>
        /// Returns the display text of the failure captured under the "Groups" area with the given
        /// reason code, message and suggested action.
        /// </summary>
        private string Failure(
            Exception exception,
            string reasonCode,
            string message,
            string action)
        {
            return DesktopUiFailureReporter.Capture(_logger, exception,
                    "Groups", reasonCode, message, action)
                .DisplayText;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        private readonly IGroupManagementStore _store;
        private readonly IUserDialogService _dialogs;
    private readonly IWhatsAppProviderSessionClient _providerClient;
        private readonly ILogger<GroupsViewModel> _logger;
        private readonly IOperationalAuthorizationPolicy _authorization;
    private bool _loaded, _busy, _providerBusy;
    private string _error, _status;
    private GroupRowEditor _selected;
    private GroupMemberEditor _selectedMember;
    private string _originalPhone = "", _normalizedPhone = "";
    private int _providerListLoads;
    private bool _loadingMembers;
    private int _memberLoadVersion;
    private ProviderWhatsAppSession _selectedProviderSession;
    private ProviderGroupRow _selectedProviderGroup;
    private GroupRowEditor _selectedUnlinkedGroup;
    private string _providerGroupSearchText = "";
    private string _providerGroupFilter = "all";
    /// <summary>
    /// Global read generation; any change makes every in-flight read discard its result.
    /// </summary>
    private long _accessVersion;
    /// <summary>
    /// Session generation, bumped on each session selection so group lists of a previous session
    /// are ignored.
    /// </summary>
    private int _sessionVersion;
    /// <summary>
    /// Participant load generation; each provider selection and InvalidateReads bump it.
    /// </summary>
    private int _participantVersion;
    private int _providerDetailsLoads;
    private bool _confirmingDelete;
    private bool _manageGroupsGranted;
    private bool _dailyRulesGranted;
    /// <summary>
    /// Id of the group whose members Members currently holds; compared in LoadDetailsAsync to
    /// decide whether to clear the rows.
    /// </summary>
    private long? _memberContextId;
    private bool _presentationActive = true;
    /// <summary>
    /// Evaluated on every read, so it always reflects the policy's current decision.
    /// </summary>
    public bool CanView => _authorization.Authorize(OperationalOperation.ManageGroups).Allowed;
    public bool CanUseDailyRules => CanView &&
      _authorization.Authorize(OperationalOperation.ManageTemplates).Allowed;
    public bool HasLoaded => _loaded;
    public bool IsLoadingMembers => _loadingMembers;
    public bool IsSavingMembers => _confirmingDelete || Members.Any(row => row.IsSaving);
    /// <summary>
    /// Hiding the screen invalidates every in-flight read. ResumePresentation does not reload;
    /// _loaded is false by then, so the next EnsureLoadedAsync reads again.
    /// </summary>
    public void SuspendPresentation()
    {
      _presentationActive = false;
      InvalidateReads();
    }
    public void ResumePresentation() => _presentationActive = true;
    /// <summary>
    /// A read result is used only if no invalidation happened since it started and the screen is
    /// still allowed and shown.
    /// </summary>
    private bool IsReadCurrent(long version) =>
      version == _accessVersion && CanView && _presentationActive;
    /// <summary>
    /// Bumps every read counter and clears the participants and daily links. Groups, Members and
    /// the session version are not touched here. Raising PropertyChanged with an empty name tells
    /// bindings that all properties changed.
    /// </summary>
    private void InvalidateReads()
    {
      _accessVersion++;
      _memberLoadVersion++;
      _participantVersion++;
      _dailyLoad++;
      _loaded = false;
      _loadingMembers = false;
      LoadedDailyEntryGroupId = null;
      ProviderParticipants.Clear();
      DailyEntryLinks.Clear();
      OnPropertyChanged(string.Empty);
    }
    /// <summary>
    /// Reacts to policy changes. Losing or gaining daily-rule access drops the daily links; losing
    /// or gaining group access invalidates all reads and clears provider data. In both cases every
    /// binding and command is refreshed.
    /// </summary>
    private void AuthorizationChanged(object sender, EventArgs args)
    {
      bool dailyAuthorized = CanUseDailyRules;
      if (dailyAuthorized != _dailyRulesGranted)
      {
        _dailyRulesGranted = dailyAuthorized;
        _dailyLoad++;
        LoadedDailyEntryGroupId = null;
        DailyEntryLinks.Clear();
      }
      bool authorized = CanView;
      if (authorized != _manageGroupsGranted)
      {
        _manageGroupsGranted = authorized;
        InvalidateReads();
        ProviderGroups.Clear();
        FilteredProviderGroups.Clear();
        ProviderSessions.Clear();
      }
      OnPropertyChanged(string.Empty);
      RefreshCommands();
    }
    }
}
