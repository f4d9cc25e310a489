/*
 * Presents one account's settings editor. It resolves the AccountDetailsViewModel that
 * AccountsViewModel holds for the owner id, exposes section tabs, and wraps the row view models'
 * commands behind permission, busy and modal gates. It also loads a delivery-binding summary for
 * the selected operation. Attach subscribes to the model, the binding session and every row. Each
 * model change then runs RefreshContext, which swaps data, restores the selection and resyncs the
 * operation choices. Async binding work captures generation counters and the access version, so a
 * result that finishes after the context has moved on is dropped. Every state change ends in
 * Notify, which re-raises property and command availability.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.Presentation.Automation;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed class AccountSettingsPresentationModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Returns the account id the host is currently showing, or null. RefreshContext accepts
    /// Model.Details only when its NotificationAccountId equals this value.
    /// </summary>
    private readonly Func<long?> _owner;
    /// <summary>
    /// Host-supplied gate, checked first by CanInteract.
    /// </summary>
    private readonly Func<bool> _navigationAllowed;
    private AccountDetailsViewModel? _data;
    private EditableAccountOperationViewModel? _selectedOperation;
    /// <summary>
    /// True between Attach and Dispose. WatchData subscribes rows only while this is set.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// True while OpenBindingAsync runs; it counts toward IsBusy.
    /// </summary>
    private bool _openingBinding;
    /// <summary>
    /// Set only for the duration of the synchronous RulesRequested call in ShowRules, so
    /// IsModalOpen blocks every command while the handler runs.
    /// </summary>
    private bool _rulesOpen;
    /// <summary>
    /// Binding.IsOpen as seen at the previous binding event, so OnBindingChanged can detect the
    /// open-to-closed transition.
    /// </summary>
    private bool _wasBindingOpen;
    /// <summary>
    /// Bumped by each OpenBindingAsync and each data swap. An in-flight open compares its captured
    /// value to learn whether it is still current.
    /// </summary>
    private long _bindingGeneration;
    /// <summary>
    /// Bumped by each RefreshBindingSummaryAsync; only the newest call may clear the loading flag.
    /// </summary>
    private long _summaryGeneration;
    /// <summary>
    /// Operation code captured just before creating an operation, so the next RefreshContext
    /// selects the new row. RefreshContext clears it every time it swaps data.
    /// </summary>
    private string? _createdOperationCode;

    public AccountSettingsPresentationModel(
        AccountsViewModel model,
        Func<long?> owner,
        Func<bool> navigationAllowed)
    {
        Model = model;
        _owner = owner;
        _navigationAllowed = navigationAllowed;
        // Built once from the current delivery settings; RefreshContext resets it whenever the
        // shown account changes.
        Binding = new ContextBindingSession(model.DeliverySettings);
        // The parameter is a section name as a string, for example "Phones". A non-string or
        // unknown name fails TryParse and the click is ignored.
        SelectTabCommand = new RelayCommand(p =>
        {
            if (Enum.TryParse(p as string, out AccountProfileSection section))
            {
                Section = section;
                Notify();
            }
        }, _ => CanInteract);
        NewPhoneCommand = new RelayCommand(_ =>
        {
            IsNewPhoneOpen = true;
            Notify();
        }, _ => CanEditFields);
        CancelNewPhoneCommand = new RelayCommand(_ =>
        {
            ResetNewPhone();
            IsNewPhoneOpen = false;
            Notify();
        }, _ => CanEditFields);
        // Creation commands forward to the nested editors of Data and need CanManage through
        // CanEditFields.
        AddPhoneCommand = new RelayCommand(_ => Data?.NewPhone.AddCommand.Execute(null),
            _ => CanEditFields);
        // Row commands take the row as parameter. The predicate uses `as`, so a parameter of
        // another type gives null and CanSave, CanRevert or CanDelete return false, which keeps
        // the direct cast in the action from being reached through a gated command.
        SavePhoneCommand = new RelayCommand(
            p => ((EditableAccountPhoneViewModel)p!).SaveCommand.Execute(null),
            p => CanSave(p as EditableAccountPhoneViewModel));
        CancelPhoneCommand = new RelayCommand(
            p => ((EditableAccountPhoneViewModel)p!).CancelCommand.Execute(null),
            p => CanRevert(p as EditableAccountPhoneViewModel));
        DeletePhoneCommand = new RelayCommand(
            p => ((EditableAccountPhoneViewModel)p!).DeleteCommand.Execute(null),
            p => CanDelete(p as EditableAccountPhoneViewModel));
        LinkGroupCommand = new RelayCommand(_ => Data?.NewGroupLink.LinkCommand.Execute(null),
            _ => CanEditFields && Data?.NewGroupLink.SelectedGroup != null);
        // Clearing a pending choice needs only CanInteract, not CanManage; it resets the unsaved
        // selection and its status text.
        ClearGroupChoiceCommand = new RelayCommand(_ =>
        {
            Data!.NewGroupLink.SelectedGroup = null;
            Data.NewGroupLink.StatusMessage = null;
        }, _ => CanInteract && Data?.NewGroupLink.SelectedGroup != null);
        ClearOperationChoiceCommand = new RelayCommand(_ =>
        {
            Data!.NewOperation.OperationCode = null;
            Data.NewOperation.StatusMessage = null;
        }, _ => CanInteract && Data?.NewOperation.OperationCode != null);
        SaveGroupCommand = new RelayCommand(
            p => ((EditableAccountGroupViewModel)p!).SaveCommand.Execute(null),
            p => CanSave(p as EditableAccountGroupViewModel));
        CancelGroupCommand = new RelayCommand(
            p => ((EditableAccountGroupViewModel)p!).CancelCommand.Execute(null),
            p => CanRevert(p as EditableAccountGroupViewModel));
        DeleteGroupCommand = new RelayCommand(
            p => ((EditableAccountGroupViewModel)p!).DeleteCommand.Execute(null),
            p => CanDelete(p as EditableAccountGroupViewModel));
        CreateOperationCommand = new RelayCommand(_ =>
        {
            // Captured before AddCommand runs, so the following context refresh can pick the
            // created row by its code.
            _createdOperationCode = Data?.NewOperation.OperationCode;
            Data?.NewOperation.AddCommand.Execute(null);
        }, _ => CanEditFields && Data?.NewOperation.AddCommand.CanExecute(null) == true);
        // Operation save and cancel act on SelectedOperation rather than on a command parameter.
        SaveOperationCommand = new RelayCommand(_ => SelectedOperation?.SaveCommand.Execute(null),
            _ => CanSave(SelectedOperation));
        CancelOperationCommand = new RelayCommand(_ => SelectedOperation?.CancelCommand.Execute(null),
            _ => CanRevert(SelectedOperation));
        // The host handles the reload through ReloadRequested; only rows belonging to the current
        // Data qualify.
        ReloadRowCommand = new RelayCommand(
            row => ReloadRequested?.Invoke((EditableRowViewModel)row!),
            row => CanInteract && row is EditableRowViewModel editable && Owns(editable));
        // Not offered for the DailyEntry operation, which uses daily rules instead of a binding.
        OpenBindingCommand = new AsyncRelayCommand(OpenBindingAsync,
            () => CanInteract && Model.CanManage && !IsDailyEntry && SelectedOperation != null);
        RefreshBindingSummaryCommand = new AsyncRelayCommand(RefreshBindingSummaryAsync,
            () => CanInteract && !IsSummaryLoading && SelectedOperation != null);
        OperationRulesCommand = new RelayCommand(_ => ShowRules(null),
            _ => CanInteract && Model.CanManageDailyRules && IsDailyEntry && Model.DailyEntryRules != null);
        // Group rules require the link to belong to the current Data.Groups; operation-level rules
        // pass a null link.
        GroupRulesCommand = new RelayCommand(link => ShowRules((EditableAccountGroupViewModel?)link),
            link => CanInteract && Model.CanManageDailyRules && Model.DailyEntryRules != null
                                && link is EditableAccountGroupViewModel group && Data?.Groups.Contains(group) == true);
        LifecycleCommand = new RelayCommand(_ => LifecycleRequested?.Invoke(),
            _ => CanInteract && Model.LifecycleCommand.CanExecute(null));
        // Runs last so that every command exists before Notify calls RefreshAvailability.
        Attach();
    }

    public event Action<EditableRowViewModel>? ReloadRequested;
    public event Action<DailyEntryRulesContext>? RulesRequested;
    public event Action? LifecycleRequested;
    public event PropertyChangedEventHandler? PropertyChanged;

    public AccountsViewModel Model { get; }
    public AccountDetailsViewModel? Data => _data;
    public ContextBindingSession Binding { get; }
    public AccountProfileSection Section { get; private set; }
    public bool IsSummary => Section == AccountProfileSection.Summary;
    public bool IsPhones => Section == AccountProfileSection.Phones;
    public bool IsOperations => Section == AccountProfileSection.Operations;
    public bool IsGroups => Section == AccountProfileSection.Groups;
    public bool IsNewPhoneOpen { get; private set; }
    /// <summary>
    /// Combines local flags with the model's editor state and the binding session's own busy state.
    /// </summary>
    public bool IsBusy => _openingBinding || _rulesOpen || Model.IsEditorBusy || Binding.IsBusy;
    public bool IsModalOpen => Binding.IsOpen || _rulesOpen;
    /// <summary>
    /// Base gate for every command: false while there is no Data, anything is busy, or a modal is
    /// open.
    /// </summary>
    public bool CanInteract => _navigationAllowed()
                               && Model.CanView
                               && Data != null
                               && IsBusy == false
                               && IsModalOpen == false;
    public bool CanEditFields => CanInteract && Model.CanManage;
    public bool HasOperation => SelectedOperation != null;
    /// <summary>
    /// Operation code that marks the operation using daily rules instead of a template binding.
    /// </summary>
    public bool IsDailyEntry => SelectedOperation?.OperationCode == "DailyEntry";
    public bool HasBindingOperation => HasOperation && !IsDailyEntry;
    public bool ShowDailyRules => IsDailyEntry && Model.CanManageDailyRules;
    public bool HasAvailableOperations => AvailableOperations.Count > 0;
    public bool NoAvailableOperations => !HasAvailableOperations;
    public ObservableCollection<AccountOperationChoice> AvailableOperations { get; } = new();
    /// <summary>
    /// Dirty or conflicted rows count as unsaved. The new-phone form counts if it differs from the
    /// defaults ResetNewPhone sets (blank phone, not primary, enabled, selected), and so does any
    /// pending operation or group choice. A whitespace-only phone counts as blank.
    /// </summary>
    public bool HasUnsavedChanges => Data is { } account
                                     && (account.Phones.Any(row => row.IsDirty || row.HasConflict)
                                         || account.Operations.Any(row => row.IsDirty || row.HasConflict)
                                         || account.Groups.Any(row => row.IsDirty || row.HasConflict)
                                         || string.IsNullOrWhiteSpace(account.NewPhone.Phone) == false
                                         || account.NewPhone.IsPrimary
                                         || account.NewPhone.IsEnabled == false
                                         || account.NewPhone.IsSelected == false
                                         || account.NewOperation.OperationCode != null
                                         || account.NewGroupLink.SelectedGroup != null);
    /// <summary>
    /// With no Data these give null == 0, which is false, so an absent account does not read as
    /// empty.
    /// </summary>
    public bool IsPhonesEmpty => Data?.Phones.Count == 0;
    public bool IsOperationsEmpty => Data?.Operations.Count == 0;
    public bool IsGroupsEmpty => Data?.Groups.Count == 0;
    public string OperationName => AccountOperationNameConverter.NameForCode(SelectedOperation?.OperationCode);
    public string BindingSummary { get; private set; } = "";
    public string? BindingError { get; private set; }
    public bool IsSummaryLoading { get; private set; }

    /// <summary>
    /// The setter ignores changes while CanInteract is false and rejects values not in
    /// Data.Operations. Null is accepted to clear the selection. Each accepted change restarts the
    /// summary load without awaiting it. RefreshContext writes _selectedOperation directly to
    /// bypass these guards.
    /// </summary>
    public EditableAccountOperationViewModel? SelectedOperation
    {
        get => _selectedOperation;
        set
        {
            if (CanInteract == false || ReferenceEquals(value, _selectedOperation))
            {
                return;
            }
            if (value != null && Data?.Operations.Contains(value) != true)
            {
                return;
            }
            _selectedOperation = value;
            RefreshBindingSummaryAsync();
            Notify();
        }
    }

    public RelayCommand SelectTabCommand { get; }
    public RelayCommand NewPhoneCommand { get; }
    public RelayCommand CancelNewPhoneCommand { get; }
    public RelayCommand AddPhoneCommand { get; }
    public RelayCommand SavePhoneCommand { get; }
    public RelayCommand CancelPhoneCommand { get; }
    public RelayCommand DeletePhoneCommand { get; }
    public RelayCommand LinkGroupCommand { get; }
    public RelayCommand ClearGroupChoiceCommand { get; }
    public RelayCommand ClearOperationChoiceCommand { get; }
    public RelayCommand SaveGroupCommand { get; }
    public RelayCommand CancelGroupCommand { get; }
    public RelayCommand DeleteGroupCommand { get; }
    public RelayCommand CreateOperationCommand { get; }
    public RelayCommand SaveOperationCommand { get; }
    public RelayCommand CancelOperationCommand { get; }
    public RelayCommand ReloadRowCommand { get; }
    public AsyncRelayCommand OpenBindingCommand { get; }
    public AsyncRelayCommand RefreshBindingSummaryCommand { get; }
    public RelayCommand OperationRulesCommand { get; }
    public RelayCommand GroupRulesCommand { get; }
    public RelayCommand LifecycleCommand { get; }

    /// <summary>
    /// Membership test in the collection of the current Data matching the row's type. A row from a
    /// previously shown account fails it.
    /// </summary>
    private bool Owns(EditableRowViewModel row)
    {
        var data = Data;
        return data != null
               && (row is EditableAccountPhoneViewModel phone && data.Phones.Contains(phone)
                   || row is EditableAccountOperationViewModel operation && data.Operations.Contains(operation)
                   || row is EditableAccountGroupViewModel group && data.Groups.Contains(group));
    }

    /// <summary>
    /// Save needs a dirty, unconflicted row that is not already saving, plus CanManage. Revert has
    /// the same row conditions but needs only CanInteract. Delete does not require the row to be
    /// dirty.
    /// </summary>
    private bool CanSave(EditableRowViewModel? row) =>
        CanEditFields && row is { IsDirty: true, HasConflict: false, IsSaving: false }
        && Owns(row);

    private bool CanRevert(EditableRowViewModel? row) =>
        CanInteract && row is { IsDirty: true, HasConflict: false, IsSaving: false }
        && Owns(row);

    private bool CanDelete(EditableRowViewModel? row) =>
        CanEditFields && row is { HasConflict: false, IsSaving: false } && Owns(row);

    public void RefreshContext()
    {
        // Candidate is Model.Details only if viewing is allowed, the owner id is non-null and
        // Details belongs to that id; otherwise it is null.
        var candidate = Model.CanView ? _owner() is { } id
            ? Model.Details?.NotificationAccountId == id ? Model.Details : null
            : null : null;
        // The same instance means nothing changed, so no events are raised.
        if (ReferenceEquals(candidate, _data))
        {
            return;
        }

        // The old account id and selected setting id are captured before the swap so the selection
        // can be restored afterwards.
        var oldId = _data?.NotificationAccountId;
        var operationId = SelectedOperation?.AccountOperationSettingId;
        // Handlers are detached from the old rows before _data is replaced; after the swap
        // WatchData would only reach the new rows.
        WatchData(false);
        _data = candidate;
        // Invalidates any OpenBindingAsync still in flight for the previous data.
        _bindingGeneration++;
        // A different account, or none, resets the tab, the new-phone form and the binding
        // session. A new instance of the same account keeps the current tab.
        if (candidate?.NotificationAccountId != oldId)
        {
            Section = AccountProfileSection.Summary;
            IsNewPhoneOpen = false;
            Binding.Reset();
            _createdOperationCode = null;
        }

        // Selection priority is the just-created code, then the previously selected setting id,
        // then the first row, then null. Example: id 7 was selected and the reload still contains
        // id 7, so it is reselected; if 7 is gone, the first operation is chosen.
        _selectedOperation = candidate?.Operations.FirstOrDefault(row => row.OperationCode == _createdOperationCode)
                             ?? candidate?.Operations.FirstOrDefault(row => row.AccountOperationSettingId == operationId)
                             ?? candidate?.Operations.FirstOrDefault();
        _createdOperationCode = null;
        // Closes the new-phone form when its phone is empty. With no candidate the comparison is
        // null == 0, which is false, so the flag is left alone here.
        if (candidate?.NewPhone.Phone.Length == 0)
        {
            IsNewPhoneOpen = false;
        }

        // The choices are synced in place. Example: existing [A, B] with codes [B, C] removes A
        // and appends C, giving [B, C], and B keeps its instance.
        var codes = candidate?.NewOperation.AvailableOperationCodes ?? Array.Empty<string>();
        foreach (var choice in AvailableOperations.Where(choice => codes.Contains(choice.Code) == false).ToArray())
        {
            AvailableOperations.Remove(choice);
        }

        foreach (var code in codes.Where(code => AvailableOperations.All(choice => choice.Code != code)))
        {
            AvailableOperations.Add(new AccountOperationChoice(code, AccountOperationNameConverter.NameForCode(code)));
        }

        // Handlers are attached to the new rows before the summary reload and notification.
        WatchData(true);
        RefreshBindingSummaryAsync();
        Notify();
    }

    /// <summary>
    /// Covers every phone, operation and group row plus the three new-item editors. The handler is
    /// always removed first, so repeated calls never subscribe twice, and it is re-added only when
    /// attaching while _attached is set.
    /// </summary>
    private void WatchData(bool attach)
    {
        if (_data is null)
        {
            return;
        }

        foreach (INotifyPropertyChanged row in _data.Phones.Cast<INotifyPropertyChanged>().Concat(_data.Operations).Concat(_data.Groups)
                     .Concat(new INotifyPropertyChanged[]
                     {
                         _data.NewPhone,
                         _data.NewOperation,
                         _data.NewGroupLink
                     }))
        {
            row.PropertyChanged -= OnRowChanged;
            if (attach && _attached)
            {
                row.PropertyChanged += OnRowChanged;
            }
        }
    }

    public void DiscardAll()
    {
        // Each unconflicted row is reverted through its CancelCommand, and conflicted rows are
        // left as they are. The forms are then reset, and Notify runs even when there is no Data.
        var data = Data;
        if (data != null)
        {
            foreach (var row in data.Phones.Where(row => !row.HasConflict))
            {
                row.CancelCommand.Execute(null);
            }
            foreach (var row in data.Operations.Where(row => !row.HasConflict))
            {
                row.CancelCommand.Execute(null);
            }
            foreach (var row in data.Groups.Where(row => !row.HasConflict))
            {
                row.CancelCommand.Execute(null);
            }

            ResetNewPhone();
            data.NewOperation.OperationCode = null;
            data.NewGroupLink.SelectedGroup = null;
        }
        Notify();
    }

    /// <summary>
    /// These values are the baseline that HasUnsavedChanges compares the form against.
    /// </summary>
    private void ResetNewPhone()
    {
        var data = Data;
        if (data != null)
        {
            data.NewPhone.Phone = "";
            data.NewPhone.IsPrimary = false;
            data.NewPhone.IsEnabled = true;
            data.NewPhone.IsSelected = true;
            data.NewPhone.StatusMessage = null;
        }
    }

    private async Task OpenBindingAsync()
    {
        // Context is captured before the first await so SameBindingContext can reject results that
        // arrive after the user moves on.
        var operationId = SelectedOperation!.AccountOperationSettingId;
        var access = Model.AccessVersion;
        var generation = ++_bindingGeneration;
        _openingBinding = true;
        BindingError = null;
        Notify();
        try
        {
            // Without delivery settings an empty list is used, which leads to the unavailable
            // message below.
            var candidates = await (Model.DeliverySettings?.ReadProducerSourcesAsync(
                new TemplateProducerKey(TemplateProducerKind.AccountOperation, operationId)) ??
                Task.FromResult<IReadOnlyList<TemplateProducerOption>>(Array.Empty<TemplateProducerOption>()));
            if (SameBindingContext(generation, operationId, access) == false)
            {
                return;
            }

            // Exactly one producer source is required: zero gives C2BindingUnavailable, two or
            // more give BindingAmbiguous.
            if (candidates.Count != 1)
            {
                BindingError = candidates.Count == 0
                    ? ReplacementText.C2BindingUnavailable
                    : ReplacementText.BindingAmbiguous;
                return;
            }

            await Binding.OpenAsync(candidates[0]);
            // If the context changed while the session was opening, the session is reset instead
            // of staying open for the wrong operation.
            if (SameBindingContext(generation, operationId, access) == false)
            {
                Binding.Reset();
            }
        }
        catch (Exception)
        {
            // An error is shown only when it still belongs to the current context.
            if (SameBindingContext(generation, operationId, access))
            {
                BindingError = ReplacementText.BindingSummaryFailed;
            }
        }
        finally
        {
            // Runs on every path, including the early returns, so the busy flag cannot stay set.
            _openingBinding = false;
            Notify();
        }
    }

    /// <summary>
    /// True only if no newer open or data swap happened, management is still allowed, the access
    /// version is unchanged, Data still matches the owner and the same operation is selected.
    /// </summary>
    private bool SameBindingContext(long generation, long operationId, long access) =>
        generation == _bindingGeneration
        && Model.CanManage
        && Model.AccessVersion == access
        && Data != null
        && _owner() == Data.NotificationAccountId
        && SelectedOperation?.AccountOperationSettingId == operationId;

    public async Task RefreshBindingSummaryAsync()
    {
        // Capturing a new generation first makes every older call's results stale.
        var generation = ++_summaryGeneration;
        var operationId = SelectedOperation?.AccountOperationSettingId;
        var owner = _owner();
        var access = Model.AccessVersion;
        // Old text and errors are cleared first, so a failed or skipped load leaves an empty
        // summary.
        BindingSummary = "";
        BindingError = null;
        IsSummaryLoading = false;
        // DailyEntry shows a fixed hint and reads no binding.
        if (IsDailyEntry)
        {
            BindingSummary = ReplacementText.C2DailyTemplateHint;
            Notify();
            return;
        }

        // Without management rights, a selected operation or delivery settings, the summary stays
        // empty and no load starts.
        if (Model.CanManage == false
            || operationId is not { } known
            || Model.DeliverySettings is not { } settings)
        {
            Notify();
            return;
        }

        IsSummaryLoading = true;
        Notify();
        try
        {
            var options = await settings.ReadProducerSourcesAsync(
                new TemplateProducerKey(TemplateProducerKind.AccountOperation, known));
            // Throwing sends both the no-source and the ambiguous case to the catch, which shows
            // C2BindingUnavailable.
            if (options.Count != 1)
            {
                throw new InvalidOperationException("Producer scope unavailable or ambiguous.");
            }

            var producer = options[0];
            var effective = await settings.ReadEffectiveBindingAsync(producer);
            // A result is written only if this call is still the newest and the access version,
            // permission, owner and selected operation all match what was captured.
            if (generation == _summaryGeneration
                && access == Model.AccessVersion
                && Model.CanManage
                && owner == _owner()
                && SelectedOperation?.AccountOperationSettingId == known)
            {
                // BindingOwn when the effective binding's producer key equals this operation's
                // producer, otherwise BindingInherited. For the template method this gives text
                // such as "own · Name · v3 · Output"; any other method shows BindingLocal after
                // the prefix.
                var owned = effective?.Producer == producer.Key
                    ? ReplacementText.BindingOwn
                    : ReplacementText.BindingInherited;
                BindingSummary = effective == null
                    ? ReplacementText.BindingUnconfigured
                    : owned + " · " + (effective.Binding.Method == DocumentDeliveryMethod.BelritraTemplate
                        ? effective.Binding.Template?.Name + " · v" + effective.Binding.Revision?.RevisionNumber
                          + " · " + effective.Binding.Output
                        : ReplacementText.BindingLocal);
            }
        }
        catch (Exception)
        {
            // Error display checks fewer conditions than the success path: generation, access
            // version and permission only.
            if (generation == _summaryGeneration
                && access == Model.AccessVersion
                && Model.CanManage)
            {
                BindingError = ReplacementText.C2BindingUnavailable;
            }
        }
        finally
        {
            // Only the newest call clears the loading flag, so an older call finishing late does
            // not hide a newer call's loading state.
            if (generation == _summaryGeneration)
            {
                IsSummaryLoading = false;
                Notify();
            }
        }
    }

    /// <summary>
    /// The title is the account name, plus " — " and the group name for a group link.
    /// Operation-level rules pass a null link id.
    /// </summary>
    private void ShowRules(EditableAccountGroupViewModel? link)
    {
        if (Data == null)
        {
            return;
        }

        _rulesOpen = true;
        Notify();
        try
        {
            RulesRequested?.Invoke(new DailyEntryRulesContext(Data.NotificationAccountId,
                link?.AccountGroupLinkId,
                Data.Account.AccountName + (link == null ? "" : " — " + link.GroupName)));
        }
        finally
        {
            // The finally block clears the modal flag even if a RulesRequested handler throws.
            _rulesOpen = false;
            Notify();
        }
    }

    /// <summary>
    /// Idempotent. It subscribes to the model, binding session and rows, then resolves the context;
    /// calling it after Dispose subscribes again.
    /// </summary>
    public void Attach()
    {
        if (_attached)
        {
            return;
        }

        _attached = true;
        Model.PropertyChanged += OnModelChanged;
        Binding.Attach();
        Binding.PropertyChanged += OnBindingChanged;
        WatchData(true);
        RefreshContext();
    }

    /// <summary>
    /// Any model property change re-resolves the context, then notifies even when RefreshContext
    /// found no change.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        RefreshContext();
        Notify();
    }

    /// <summary>
    /// Row edits re-evaluate HasUnsavedChanges and every command gate.
    /// </summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs args) => Notify();

    /// <summary>
    /// The summary reloads once, when the binding session goes from open to closed, to show what
    /// was set there.
    /// </summary>
    private void OnBindingChanged(object? sender, PropertyChangedEventArgs args)
    {
        var closed = _wasBindingOpen && Binding.IsOpen == false;
        _wasBindingOpen = Binding.IsOpen;
        if (closed)
        {
            RefreshBindingSummaryAsync();
        }

        Notify();
    }

    /// <summary>
    /// The two async commands are raised separately because they are not RelayCommand instances.
    /// </summary>
    public void RefreshAvailability()
    {
        foreach (var command in new RelayCommand[]
                 {
                     SelectTabCommand,
                     NewPhoneCommand,
                     CancelNewPhoneCommand,
                     AddPhoneCommand,
                     SavePhoneCommand,
                     CancelPhoneCommand,
                     DeletePhoneCommand,
                     LinkGroupCommand,
                     SaveGroupCommand,
                     CancelGroupCommand,
                     DeleteGroupCommand,
                     CreateOperationCommand,
                     ClearGroupChoiceCommand,
                     ClearOperationChoiceCommand,
                     SaveOperationCommand,
                     CancelOperationCommand,
                     ReloadRowCommand,
                     OperationRulesCommand,
                     GroupRulesCommand,
                     LifecycleCommand
                 })
        {
            command.RaiseCanExecuteChanged();
        }
        OpenBindingCommand.RaiseCanExecuteChanged();
        RefreshBindingSummaryCommand.RaiseCanExecuteChanged();
    }

    private void Notify()
    {
        // A null property name tells WPF bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        RefreshAvailability();
    }

    /// <summary>
    /// Does nothing unless attached. Otherwise it unsubscribes from the model and binding session,
    /// disposes the session and detaches all row handlers.
    /// </summary>
    public void Dispose()
    {
        if (_attached == false)
        {
            return;
        }

        _attached = false;
        Model.PropertyChanged -= OnModelChanged;
        Binding.PropertyChanged -= OnBindingChanged;
        Binding.Dispose();
        WatchData(false);
    }
}
