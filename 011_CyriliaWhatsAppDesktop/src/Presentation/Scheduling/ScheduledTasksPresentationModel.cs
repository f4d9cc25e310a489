/*
 * Presents a scheduler view model to a view. It mirrors the model's job rows as summaries and runs
 * an editor session that detects unsaved changes by comparing a captured draft with a baseline. It
 * also drives a template-binding sub-editor and loads a binding summary asynchronously. Attach
 * subscribes to the model's events and Dispose removes them. Generation counters and the model's
 * EditorResetVersion let async loads drop results that are no longer current. State changes end in
 * Notify, which raises a blanket property change and re-queries each command.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public sealed partial class ScheduledTasksPresentationModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Snapshot of the editor fields, taken when the editor opens, after a successful reload and
    /// after each save. RequestLeave compares a fresh Capture against it. It is null outside a
    /// session.
    /// </summary>
    private Draft? _baseline;
    /// <summary>
    /// Last Model.SavedVersion seen while editing. When it changes, OnModelChanged recaptures the
    /// baseline, so just-saved values no longer count as unsaved.
    /// </summary>
    private long _savedVersion;
    /// <summary>
    /// Last Model.EditorResetVersion seen. A mismatch in OnModelChanged tears down the editor, the
    /// binding panel and any pending prompts.
    /// </summary>
    private long _editorResetVersion;
    /// <summary>
    /// Makes Attach and Dispose idempotent, so each handler is added or removed at most once.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Bumped by each OpenBindingAsync and by a reset. An awaited binding load whose captured value
    /// no longer matches discards its result.
    /// </summary>
    private long _bindingGeneration;
    /// <summary>
    /// Set by RequestLeave. When true, DiscardAsync reloads the task instead of closing the editor.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Raw text of the misfire-minutes box, kept apart from the model so invalid input can stay
    /// visible without reaching Model.MisfireWindowMinutes.
    /// </summary>
    private string? _misfireMinutesText;
    /// <summary>
    /// Stale-result guard for RefreshBindingSummaryAsync. Open and a reset also bump it to cancel
    /// in-flight summaries.
    /// </summary>
    private long _summaryGeneration;
    /// <summary>
    /// Job id whose summary was last requested. OnModelChanged starts a refresh when it differs
    /// from EditingJobId, so setting it to null forces one.
    /// </summary>
    private long? _summaryJobId;
    private bool _bindingReloadPending;
    /// <summary>
    /// True once the user chose to customize an inherited binding. It unlocks the binding fields
    /// and counts as a draft.
    /// </summary>
    private bool _bindingCustomized;

    public ScheduledTasksPresentationModel(SchedulerViewModel model)
    {
        Model = model;
        // Orders options by GroupOrder and, within a group, puts the three statement kinds first
        // in a fixed 0, 1, 2 order. Other kinds sort by their numeric value, so a kind valued 0–2
        // ties with a statement kind, and the stable OrderBy keeps enum order between them.
        TaskOptions = Enum.GetValues(typeof(ScheduledTaskKind)).Cast<ScheduledTaskKind>()
            .Select(kind => new ScheduledTaskOption(kind))
            .OrderBy(option => option.GroupOrder)
            .ThenBy(option => option.Kind is ScheduledTaskKind.DetailedStatement ? 0
                : option.Kind is ScheduledTaskKind.SummaryStatement ? 1
                : option.Kind is ScheduledTaskKind.DetailedEndOfDayStatement ? 2
                : (int)option.Kind)
            .ToArray();
        // Display labels for the recurrence picker. RecurrenceGroup maps to and from these exact
        // strings by equality.
        RecurrenceGroups =
        [
            ReplacementText.TaskDaily,
            ReplacementText.TaskWeekly,
            ReplacementText.TaskMonthStart,
            ReplacementText.TaskMonthEnd
        ];
        // The recurrence kinds that count as weekly. IsWeekly and WeeklyDay test membership in
        // this list.
        Weekdays =
        [
            ScheduleRecurrenceKind.Sunday,
            ScheduleRecurrenceKind.Monday,
            ScheduleRecurrenceKind.Tuesday,
            ScheduleRecurrenceKind.Wednesday,
            ScheduleRecurrenceKind.Thursday,
            ScheduleRecurrenceKind.Friday,
            ScheduleRecurrenceKind.Saturday
        ];
        Rows = [];
        // New and Edit stay available only while no editor, binding panel or collection editor is
        // open, and the model's own command allows them.
        NewCommand = new RelayCommand(_ => Open(false), _ => !IsEditing && !BindingOpen &&
            !CollectionsOpen && Model.NewCommand.CanExecute(null));
        EditCommand = new RelayCommand(_ => Open(true), _ => !IsEditing && !BindingOpen &&
            !CollectionsOpen && Model.EditCommand.CanExecute(null));
        NewCollectionCommand = new AsyncRelayCommand(() => Model.CollectionEditor.OpenAsync(),
            () => CanManageCollections);
        EditCollectionCommand = new AsyncRelayCommand(() => Model.CollectionEditor.OpenAsync(
            Model.SelectedCollectionTarget?.SchedulerAccountCollectionId),
            () => CanManageCollections && Model.SelectedCollectionTarget is not null);
        // Close and Reload both go through RequestLeave, so unsaved edits trigger a prompt. Reload
        // also needs an already saved task.
        CloseCommand = new RelayCommand(_ => RequestLeave(false),
            _ => IsEditing && !Model.IsBusy && !BindingOpen && !CollectionsOpen);
        ReloadCommand = new RelayCommand(_ => RequestLeave(true),
            _ => IsEditing && Model.EditingJobId.HasValue && !Model.IsBusy && !BindingOpen &&
                !CollectionsOpen);
        DiscardCommand = new AsyncRelayCommand(DiscardAsync,
            () => PendingDiscard && !Model.IsBusy && !BindingOpen);
        // Dismisses the discard prompt and leaves the editor and its draft untouched.
        KeepCommand = new RelayCommand(_ =>
        {
            PendingDiscard = false;
            Notify();
        });
        OpenBindingCommand = new AsyncRelayCommand(OpenBindingAsync, () => CanOpenBinding);
        // Runs the edited task only if its row exists in Rows and is not already active.
        RunEditorCommand = new RelayCommand(_ => RunEditor(), _ => IsEditing && !BindingOpen &&
            !CollectionsOpen && !PendingDiscard && Model.CanManage && !Model.IsBusy &&
            EditorSummary is { IsActive: false });
        CloseBindingCommand = new RelayCommand(_ => RequestBindingLeave(false),
            _ => BindingOpen && !BindingBusy);
        ReloadBindingCommand = new RelayCommand(_ => RequestBindingLeave(true),
            _ => BindingOpen && !BindingBusy);
        RevertBindingCommand = new RelayCommand(_ => RevertBinding(),
            _ => BindingOpen && !BindingBusy && HasBindingDraft);
        // Only flips the local flag. CanEditBindingFields then unlocks the fields, and
        // HasBindingDraft turns true so that leaving prompts.
        CustomizeBindingCommand = new RelayCommand(_ =>
        {
            _bindingCustomized = true;
            Notify();
        }, _ => IsInheritedBinding && !_bindingCustomized && !BindingBusy && Model.CanManage);
        KeepBindingCommand = new RelayCommand(_ =>
        {
            BindingDiscardPending = false;
            Notify();
        });
        DiscardBindingCommand = new AsyncRelayCommand(DiscardBindingAsync,
            () => BindingDiscardPending && !BindingBusy);
        RefreshBindingSummaryCommand = new AsyncRelayCommand(RefreshBindingSummaryAsync,
            () => IsEditing && HasSavedTask && !BindingOpen && !IsTemplateSummaryLoading && !Model.IsBusy);
    }

    public SchedulerViewModel Model { get; }
    public IReadOnlyList<ScheduledTaskOption> TaskOptions { get; }
    public ObservableCollection<ScheduledTaskSummary> Rows { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand EditCommand { get; }
    public AsyncRelayCommand NewCollectionCommand { get; }
    public AsyncRelayCommand EditCollectionCommand { get; }
    public bool CollectionsOpen => Model.CollectionEditor.IsOpen;
    public bool CanManageCollections => IsEditing && Model.CanManage && !Model.IsBusy &&
        !BindingOpen && !CollectionsOpen && !PendingDiscard;
    public RelayCommand CloseCommand { get; }
    public RelayCommand ReloadCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }
    public RelayCommand KeepCommand { get; }
    public AsyncRelayCommand OpenBindingCommand { get; }
    public RelayCommand CloseBindingCommand { get; }
    public RelayCommand RunEditorCommand { get; }
    public RelayCommand ReloadBindingCommand { get; }
    public RelayCommand RevertBindingCommand { get; }
    public RelayCommand KeepBindingCommand { get; }
    public RelayCommand CustomizeBindingCommand { get; }
    public AsyncRelayCommand DiscardBindingCommand { get; }
    public AsyncRelayCommand RefreshBindingSummaryCommand { get; }
    public bool BindingDiscardPending { get; private set; }
    public bool CanEditBinding => !BindingDiscardPending && !IsBindingLoading;
    /// <summary>
    /// A loaded binding without a RowVersion is treated as inherited.
    /// </summary>
    public bool IsInheritedBinding => BindingReady && Model.DeliverySettings is { HasLoadedBinding: true } &&
        Model.DeliverySettings.RowVersion is null;
    public bool ShowBindingCustomize => IsInheritedBinding && !_bindingCustomized;
    public bool CanEditBindingFields => CanEditBinding && !BindingBusy && Model.CanManage &&
        Model.DeliverySettings is { HasLoadedBinding: true } &&
        (!IsInheritedBinding || _bindingCustomized);
    /// <summary>
    /// A draft exists when the delivery editor reports unsaved changes, or when the user customized
    /// an inherited binding even if no field has changed yet.
    /// </summary>
    public bool HasBindingDraft => Model.DeliverySettings?.HasUnsavedChanges == true ||
        (IsInheritedBinding && _bindingCustomized);
    public string? BindingSummary { get; private set; }
    public string? BindingSummaryError { get; private set; }
    public bool IsTemplateSummaryLoading { get; private set; }
    public bool HasBindingError => !string.IsNullOrWhiteSpace(BindingError);
    public bool HasBindingSummaryError => !string.IsNullOrWhiteSpace(BindingSummaryError);
    public bool IsLocalBinding => Model.DeliverySettings?.Method == DocumentDeliveryMethod.LocalGeneration;
    public IReadOnlyList<string> RecurrenceGroups { get; }
    public IReadOnlyList<ScheduleRecurrenceKind> Weekdays { get; }
    public bool IsWeekly => Weekdays.Contains(Model.SelectedRecurrence);
    /// <summary>
    /// Any weekday maps to the weekly label, MonthStart and MonthEnd map to their own labels, and
    /// every other kind shows as daily.
    /// </summary>
    public string RecurrenceGroup
    {
        get => !IsWeekly
            ? Model.SelectedRecurrence switch
            {
                ScheduleRecurrenceKind.MonthStart => ReplacementText.TaskMonthStart,
                ScheduleRecurrenceKind.MonthEnd => ReplacementText.TaskMonthEnd,
                _ => ReplacementText.TaskDaily
            }
            : ReplacementText.TaskWeekly;
        // Picking weekly keeps the current weekday if there is one, otherwise Monday. For example,
        // Daily then weekly gives Monday, and Thursday then weekly stays Thursday. Any unmatched
        // label gives Daily.
        set => Model.SelectedRecurrence = value == ReplacementText.TaskWeekly
            ? IsWeekly ? Model.SelectedRecurrence : ScheduleRecurrenceKind.Monday
            : value == ReplacementText.TaskMonthStart ? ScheduleRecurrenceKind.MonthStart
            : value == ReplacementText.TaskMonthEnd ? ScheduleRecurrenceKind.MonthEnd
            : ScheduleRecurrenceKind.Daily;
    }
    public ScheduleRecurrenceKind WeeklyDay
    {
        // Shows Monday as a placeholder when the recurrence is not weekly. The setter ignores
        // values that are not weekdays.
        get => IsWeekly ? Model.SelectedRecurrence : ScheduleRecurrenceKind.Monday;
        set
        {
            if (Weekdays.Contains(value)) Model.SelectedRecurrence = value;
        }
    }

    public bool IsEditing { get; private set; }
    public bool ShowList => !IsEditing;
    public bool IsEmpty => Model.HasLoaded && Rows.Count == 0;
    public bool PendingDiscard { get; private set; }
    public bool BindingOpen { get; private set; }
    public bool IsBindingLoading { get; private set; }
    public bool BindingReady => BindingOpen && !IsBindingLoading && BindingError is null;
    public string? BindingError { get; private set; }
    public bool BindingBusy => IsBindingLoading || Model.DeliverySettings?.IsBusy == true;
    public bool CanOpenBinding => IsEditing && !CollectionsOpen && Model.CanManage &&
        Model.EditingJobId.HasValue && !Model.IsBusy && !BindingBusy && !IsTemplateSummaryLoading &&
        !Model.IsEditingJobMissing && SupportsTemplateBinding && Model.DeliverySettings is not null;
    public bool CanShowBindingEditor => HasSavedTask && SupportsTemplateBinding;
    public bool CanEditFields => Model.CanManage && !Model.IsBusy && !Model.IsEditingExecutionActive &&
        !BindingOpen && !CollectionsOpen;
    public bool IsEditorInteractive => Model.CanManage && !BindingOpen && !CollectionsOpen;
    public bool CanSaveFields => CanEditFields && !HasInputErrors && !Model.IsEditingJobMissing;
    /// <summary>
    /// Valid input is an integer from 0 to 1440 inclusive. Null, empty text, "abc", "-1" and "1441"
    /// are errors, while "90" passes.
    /// </summary>
    public bool HasInputErrors => !int.TryParse(_misfireMinutesText, out var minutes) || minutes is < 0 or > 1440;
    public string? MisfireMinutesText
    {
        get => _misfireMinutesText;
        set
        {
            _misfireMinutesText = value;
            // Only valid text reaches the model. Invalid text leaves the model at its last valid
            // value while the box shows the error.
            if (!HasInputErrors && int.TryParse(value, out var minutes)) Model.MisfireWindowMinutes = minutes;
            Notify();
        }
    }
    public bool HasSelection => Selected is not null && !Model.IsLoading && Model.LoadError is null;
    public bool IsNewTask => !HasSavedTask;
    public bool HasSavedTask => Model.EditingJobId.HasValue;
    /// <summary>
    /// Binding is supported only when the selected task kind maps to a scheduled template type.
    /// </summary>
    public bool SupportsTemplateBinding => AutomaticTemplateDelivery.ScheduledType(Model.SelectedTask) is not null;
    public string EditorTitle => !HasSavedTask
        ? ReplacementText.NewTask
        : !string.IsNullOrWhiteSpace(Model.DisplayName) ? Model.DisplayName : ReplacementText.EditTask;
    public string EditorReference => Model.EditingJobId?.ToString() ?? "—";
    public string RunBlockHint => Selected?.IsActive == true ? ReplacementText.TaskActiveLock : ReplacementText.TaskRunHint;
    public string BindingScope => ReplacementText.TaskTemplateScope + " · #" + EditorReference;
    /// <summary>
    /// Row of the task being edited. It is null for a new task or when the row is not listed.
    /// </summary>
    public ScheduledTaskSummary? EditorSummary => Rows.FirstOrDefault(row => row.Id == Model.EditingJobId);
    public ScheduledTaskSummary? Selected
    {
        // Resolves the selection through Model.Selected's id. The setter writes only when the id
        // differs, so reassigning the same row does not replace Model.Selected.
        get => Rows.FirstOrDefault(row => row.Id == Model.Selected?.Id);
        set
        {
            if (Model.Selected?.Id != value?.Id) Model.Selected = value?.Row;
        }
    }

    /// <summary>
    /// Must run before the presenter reflects the model. It calls OnModelChanged once with a null
    /// property name to sync state, then builds Rows. Only the DeliverySettings instance present at
    /// this moment gets a handler.
    /// </summary>
    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        Model.PropertyChanged += OnModelChanged;
        Model.CollectionEditor.PropertyChanged += OnCollectionChanged;
        Model.Jobs.CollectionChanged += OnRowsChanged;
        if (Model.DeliverySettings is { } delivery) delivery.PropertyChanged += OnBindingChanged;
        OnModelChanged(this, new PropertyChangedEventArgs(null));
        RebuildRows();
    }

    /// <summary>
    /// Runs the model's New or Edit command first, so the misfire text and baseline reflect the
    /// fields that command loaded. Bumping the summary generation drops any in-flight summary
    /// before a fresh refresh starts without being awaited.
    /// </summary>
    private void Open(bool existing)
    {
        if (!Model.CanManage) return;
        if (existing) Model.EditCommand.Execute(null); else Model.NewCommand.Execute(null);
        // Invariant culture keeps the text parseable by int.TryParse in HasInputErrors.
        _misfireMinutesText = Model.MisfireWindowMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _baseline = Capture();
        _savedVersion = Model.SavedVersion;
        IsEditing = true;
        Model.IsEditorOpen = true;
        PendingDiscard = false;
        _summaryGeneration++;
        BindingSummary = "";
        BindingSummaryError = null;
        IsTemplateSummaryLoading = false;
        _summaryJobId = null;
        Notify();
        _ = RefreshBindingSummaryAsync();
    }

    /// <summary>
    /// A dirty draft only raises the prompt. A clean one discards right away, with PendingDiscard
    /// set first so DiscardCommand's condition holds when it is executed.
    /// </summary>
    private void RequestLeave(bool reload)
    {
        _reloadPending = reload;
        // Draft is a record, so != compares every field by value.
        if (Capture() != _baseline) { PendingDiscard = true; Notify(); return; }
        PendingDiscard = true;
        DiscardCommand.Execute(null);
    }

    /// <summary>
    /// Selects the editor's row in the model first, because RunNowCommand acts on Model.Selected.
    /// </summary>
    private void RunEditor()
    {
        var row = EditorSummary;
        if (row is null) return;
        Model.Selected = row.Row;
        if (Model.RunNowCommand.CanExecute(null)) Model.RunNowCommand.Execute(null);
    }

    /// <summary>
    /// On the reload path, the baseline and misfire text are reseeded only if the reload succeeded
    /// and the job still exists. Otherwise the prompt simply closes. The close path ends the
    /// session.
    /// </summary>
    private async Task DiscardAsync()
    {
        PendingDiscard = false;
        if (_reloadPending)
        {
            await Model.ReloadEditingAsync();
            if (Model.LoadError is null && !Model.IsEditingJobMissing)
            {
                _misfireMinutesText = Model.MisfireWindowMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _baseline = Capture();
                // Clearing the id makes the summary refresh for the reloaded task.
                _summaryJobId = null;
                await RefreshBindingSummaryAsync();
            }
        }
        else
        {
            IsEditing = false;
            Model.IsEditorOpen = false;
        }
        Notify();
    }

    /// <summary>
    /// The id, reset version and a new generation are captured before the first await. After each
    /// await, a changed generation, lost manage rights, another edited job or a reset discards the
    /// result. Reading .Value relies on CanOpenBinding requiring EditingJobId to have a value.
    /// </summary>
    private async Task OpenBindingAsync()
    {
        var taskId = Model.EditingJobId.Value;
        var reset = Model.EditorResetVersion;
        var generation = ++_bindingGeneration;
        BindingOpen = true;
        IsBindingLoading = true;
        BindingError = null;
        BindingDiscardPending = false;
        _bindingCustomized = false;
        Notify();
        try
        {
            // A missing delivery editor throws into the catch below, which shows
            // ContextActionFailed.
            var editor = Model.DeliverySettings ?? throw new InvalidOperationException();
            var sources = await editor.ReadProducerSourcesAsync(
                new TemplateProducerKey(TemplateProducerKind.ScheduledJob, taskId));
            if (generation != _bindingGeneration || !Model.CanManage || Model.EditingJobId != taskId ||
                Model.EditorResetVersion != reset) return;
            // Exactly one producer source is required. Zero shows the unavailable text, and two or
            // more show the ambiguous text.
            if (sources.Count != 1)
            {
                BindingError = sources.Count == 0
                    ? ReplacementText.TaskTemplateUnavailable
                    : ReplacementText.BindingAmbiguous;
                return;
            }

            await editor.OpenEditorAsync(sources[0]);
            // If the state went stale while the editor opened, the panel is closed again instead
            // of showing another task's binding.
            if (generation != _bindingGeneration || !Model.CanManage || Model.EditingJobId != taskId ||
                Model.EditorResetVersion != reset) { BindingOpen = false; return; }
        }
        catch (Exception)
        {
            // Only the latest request, while managing is still allowed, surfaces an error. The
            // finally clears loading even for stale requests.
            if (generation == _bindingGeneration && Model.CanManage) BindingError = ReplacementText.ContextActionFailed;
        }
        finally { IsBindingLoading = false; Notify(); }
    }

    private void RequestBindingLeave(bool reload)
    {
        _bindingReloadPending = reload;
        // Mirrors RequestLeave for the binding panel: a draft prompts, and no draft discards
        // immediately.
        if (HasBindingDraft) { BindingDiscardPending = true; Notify(); return; }
        BindingDiscardPending = true;
        DiscardBindingCommand.Execute(null);
    }

    /// <summary>
    /// The draft is reverted before either path. Closing refreshes the summary, because the panel
    /// blocks refreshes while open and the binding may have changed.
    /// </summary>
    private async Task DiscardBindingAsync()
    {
        BindingDiscardPending = false;
        RevertBinding();
        if (_bindingReloadPending) await OpenBindingAsync();
        else { BindingOpen = false; Notify(); await RefreshBindingSummaryAsync(); }
    }

    private void RevertBinding()
    {
        Model.DeliverySettings?.RevertDraft();
        _bindingCustomized = false;
        Notify();
    }

    /// <summary>
    /// Silently does nothing unless a saved task is being edited with a delivery editor present,
    /// the model is idle and manageable, and the binding panel is closed.
    /// </summary>
    private async Task RefreshBindingSummaryAsync()
    {
        if (!IsEditing || Model.IsBusy || !Model.CanManage || Model.IsEditingJobMissing ||
            Model.EditingJobId is not { } taskId || Model.DeliverySettings is not { } editor || BindingOpen) return;
        var generation = ++_summaryGeneration; var reset = Model.EditorResetVersion;
        _summaryJobId = taskId; IsTemplateSummaryLoading = true; BindingSummaryError = null;
        BindingSummary = "";
        // Task kinds without a template type get a fixed not-applicable text and no read.
        if (!SupportsTemplateBinding)
        {
            IsTemplateSummaryLoading = false;
            BindingSummary = ReplacementText.BindingNotApplicable;
            Notify();
            return;
        }
        Notify();
        try
        {
            var sources = await editor.ReadProducerSourcesAsync(new(TemplateProducerKind.ScheduledJob, taskId));
            // Zero or several sources are thrown into the catch, which shows the generic
            // summary-failed text.
            if (sources.Count != 1) throw new InvalidOperationException(sources.Count == 0
                ? ReplacementText.TaskTemplateUnavailable : ReplacementText.BindingAmbiguous);
            var assigned = await editor.ReadEffectiveBindingAsync(sources[0]);
            // Drops the result if a newer refresh, a reset, a different job, a closed editor or
            // lost rights came in during the awaits.
            if (generation != _summaryGeneration || reset != Model.EditorResetVersion ||
                Model.EditingJobId != taskId || !IsEditing || Model.CanManage is not true) return;
            // True when the effective binding's producer is this task's own source, which selects
            // the BindingOwn label.
            var inherited = assigned?.Producer == sources[0].Key;
            // Builds the own or inherited label followed by either the local label, or the
            // template name, "v", the revision number and the output, all joined with " · ".
            BindingSummary = assigned is null ? ReplacementText.BindingUnconfigured :
                (inherited ? ReplacementText.BindingOwn : ReplacementText.BindingInherited) + " · " +
                (assigned.Binding.Method == DocumentDeliveryMethod.LocalGeneration
                    ? ReplacementText.BindingLocal : (assigned.Binding.Template?.Name ?? ReplacementText.BindingUnconfigured) +
                    " · v" + assigned.Binding.Revision?.RevisionNumber + " · " + assigned.Binding.Output);
        }
        catch (Exception)
        { if (generation == _summaryGeneration && reset == Model.EditorResetVersion && Model.CanManage && IsEditing) BindingSummaryError = ReplacementText.BindingSummaryFailed; }
        finally { if (generation == _summaryGeneration) { IsTemplateSummaryLoading = false; Notify(); } }
    }

    /// <summary>
    /// Enum fields are cast to byte for value comparison. The raw misfire text is included, so
    /// invalid edits also count as changes.
    /// </summary>
    private Draft Capture() => new(Model.DisplayName, Model.LocalTime, Model.TimeZone,
        Model.TargetReference, Model.Caption, Model.IsEnabled, (byte)Model.SelectedTask,
        (byte)Model.SelectedRecurrence, (byte)Model.SelectedTargetKind, (byte)Model.SelectedDestination,
        (byte)Model.SelectedMisfirePolicy, _misfireMinutesText);

    /// <summary>
    /// Runs for every model property change. It refreshes each row, then on a reset or lost manage
    /// rights closes everything and invalidates pending async work.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        foreach (var row in Rows) row.Refresh();
        if (!Model.CanManage || _editorResetVersion != Model.EditorResetVersion)
        {
            _editorResetVersion = Model.EditorResetVersion; _bindingGeneration++; _summaryGeneration++;
            IsTemplateSummaryLoading = false; BindingSummary = ""; BindingSummaryError = null; BindingDiscardPending = false; _bindingCustomized = false; _summaryJobId = null;
            IsEditing = false; BindingOpen = false; PendingDiscard = false; _baseline = null; BindingError = null;
            Model.IsEditorOpen = false;
        }
        // A save during editing becomes the new baseline, so closing after a save does not prompt.
        if (IsEditing && Model.SavedVersion != _savedVersion)
        {
            _savedVersion = Model.SavedVersion; _baseline = Capture(); _summaryJobId = null;
        }
        Notify();
        // Starts a refresh only when the summary belongs to another job or was cleared.
        if (IsEditing && HasSavedTask && _summaryJobId != Model.EditingJobId && !Model.IsBusy && !BindingOpen)
            _ = RefreshBindingSummaryAsync();
    }

    private void OnBindingChanged(object? sender, PropertyChangedEventArgs args) => Notify();
    private void OnCollectionChanged(object? sender, PropertyChangedEventArgs args) => Notify();

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Added jobs are inserted at the same index, keeping Rows aligned with Model.Jobs.
        if (args.Action == NotifyCollectionChangedAction.Add && args.NewItems is not null)
        {
            var index = args.NewStartingIndex;
            foreach (ScheduledJobRowViewModel row in args.NewItems) Rows.Insert(index++, new ScheduledTaskSummary(row, Model));
            Notify();
            return;
        }
        // A reset only clears Rows. Remove, replace and move rebuild Rows from Model.Jobs.
        if (args.Action == NotifyCollectionChangedAction.Reset) { Rows.Clear(); Notify(); return; }
        RebuildRows();
    }

    private void RebuildRows()
    {
        Rows.Clear();
        foreach (var row in Model.Jobs) Rows.Add(new ScheduledTaskSummary(row, Model));
        Notify();
    }

    /// <summary>
    /// A null property name tells bindings that every property may have changed. Each command is
    /// then re-queried, because their conditions read the same state.
    /// </summary>
    private void Notify()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        foreach (var command in (RelayCommand[])[NewCommand, EditCommand, CloseCommand, ReloadCommand, KeepCommand,
            CloseBindingCommand, RunEditorCommand,
            ReloadBindingCommand, RevertBindingCommand, KeepBindingCommand, CustomizeBindingCommand])
            command.RaiseCanExecuteChanged();
        DiscardCommand.RaiseCanExecuteChanged();
        OpenBindingCommand.RaiseCanExecuteChanged();
        DiscardBindingCommand.RaiseCanExecuteChanged();
        RefreshBindingSummaryCommand.RaiseCanExecuteChanged();
        NewCollectionCommand.RaiseCanExecuteChanged();
        EditCollectionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Undoes Attach. The DeliverySettings handler is removed from whichever instance is current
    /// now.
    /// </summary>
    public void Dispose()
    {
        if (!_attached) return;
        _attached = false;
        Model.PropertyChanged -= OnModelChanged;
        Model.CollectionEditor.PropertyChanged -= OnCollectionChanged;
        Model.Jobs.CollectionChanged -= OnRowsChanged;
        if (Model.DeliverySettings is { } delivery) delivery.PropertyChanged -= OnBindingChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Value-equality snapshot of the editable fields, used only for unsaved-change detection.
    /// </summary>
    private sealed record Draft(
        string? Name, string? Time, string? Zone, string? Target, string? Caption, bool Enabled,
        byte Task, byte Recurrence, byte TargetKind, byte Destination, byte Misfire, string? Minutes);
}
