/*
 * Backs the scheduler screen. It loads scheduled jobs, their latest executions, account targets,
 * account collections and the scheduler enable setting from the store in parallel, rebuilds the
 * bound lists, and works out a runtime health banner from that data and the optional worker
 * monitor. An editor form is filled by New or Edit. SaveAsync checks the form, sends it to the
 * store with the job's row version for concurrency checks, and then reloads. EnsureLoadedAsync
 * starts a 15-second timer that reloads while nothing else is running, and worker property changes
 * only recompute the banner. The commands are gated by IsBusy and by the ManageSchedules
 * authorization check, and Dispose detaches the timer and the worker handler.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Dispose must be called: the worker's PropertyChanged event keeps a reference to this instance,
/// and the timer keeps ticking until it is stopped.
/// </summary>
public sealed class SchedulerViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ISchedulerStore _store;
    /// <summary>
    /// Optional; without it the scheduler is treated as enabled when loading.
    /// </summary>
    private readonly IProductSettingReader? _settings;
    /// <summary>
    /// Optional; when null, UpdateRuntimeHealth skips the worker health step and goes straight to
    /// the execution-based checks.
    /// </summary>
    private readonly WorkerMonitoringViewModel? _worker;
    private readonly string _operator;
    private readonly ILogger<SchedulerViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly DispatcherTimer _monitoringTimer;
    /// <summary>
    /// Makes sure EnsureLoadedAsync starts the timer only once, however often the screen is
    /// entered.
    /// </summary>
    private bool _monitoringStarted;
    /// <summary>
    /// Kept between loads so that worker events can recompute health without reading the store. It
    /// starts empty, so the execution checks find nothing before the first load.
    /// </summary>
    private IReadOnlyList<ScheduledExecutionSummary> _latestExecutions = Array.Empty<ScheduledExecutionSummary>();
    /// <summary>
    /// Null until a load succeeds. Only an explicit false shows the disabled banner; null falls
    /// through to the other checks.
    /// </summary>
    private bool? _schedulerEnabled;

    public SchedulerViewModel(ISchedulerStore store, string operatorName,
        ILogger<SchedulerViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null,
        IProductSettingReader? settings = null,
        WorkerMonitoringViewModel? worker = null)
    {
        _store = store; _settings = settings; _worker = worker;
        // A blank operator name falls back to a fixed name, and other names are trimmed. The value
        // is sent with every save.
        _operator = string.IsNullOrWhiteSpace(operatorName) ? "DesktopOperator" : operatorName.Trim();
        _logger = logger ?? NullLogger<SchedulerViewModel>.Instance;
        // When no policy is passed, the permissive instance authorizes every command.
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // Each option list holds every value of its enum, in the order Enum.GetValues returns
        // them.
        Tasks = new ObservableCollection<ScheduledTaskKind>(Enum.GetValues<ScheduledTaskKind>());
        Recurrences = new ObservableCollection<ScheduleRecurrenceKind>(Enum.GetValues<ScheduleRecurrenceKind>());
        TargetKinds = new ObservableCollection<ScheduledTargetKind>(Enum.GetValues<ScheduledTargetKind>());
        Destinations = new ObservableCollection<ScheduledDestinationKind>(Enum.GetValues<ScheduledDestinationKind>());
        MisfirePolicies = new ObservableCollection<ScheduleMisfirePolicy>(Enum.GetValues<ScheduleMisfirePolicy>());
        // Every command checks ManageSchedules through the policy and routes refusals to Deny.
        // CanExecute depends on IsBusy, so the IsBusy setter raises CanExecuteChanged on all four
        // commands.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy, _authorization, OperationalOperation.ManageSchedules, Deny);
        NewCommand = new RelayCommand(_ => New(), _ => !IsBusy, _authorization, OperationalOperation.ManageSchedules, Deny);
        EditCommand = new RelayCommand(_ => Edit(), _ => Selected is not null && !IsBusy, _authorization, OperationalOperation.ManageSchedules, Deny);
        // Save also needs a non-blank DisplayName, which is why the DisplayName setter re-raises
        // SaveCommand's CanExecuteChanged.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(DisplayName), _authorization, OperationalOperation.ManageSchedules, Deny);
        // Created stopped; EnsureLoadedAsync starts it. Background priority lets ticks wait behind
        // input and rendering work on the dispatcher.
        _monitoringTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        _monitoringTimer.Tick += OnMonitoringTick;
        // Detached again in Dispose.
        if (_worker is not null) _worker.PropertyChanged += OnWorkerPropertyChanged;
    }
    public ObservableCollection<ScheduledJobRowViewModel> Jobs { get; } = new();
    public ObservableCollection<ScheduledTaskKind> Tasks { get; }
    public ObservableCollection<ScheduleRecurrenceKind> Recurrences { get; }
    public ObservableCollection<ScheduledTargetKind> TargetKinds { get; }
    public ObservableCollection<ScheduledDestinationKind> Destinations { get; }
    public ObservableCollection<ScheduleMisfirePolicy> MisfirePolicies { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand EditCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public ObservableCollection<SchedulerTargetOption> Accounts { get; } = new();
    public ObservableCollection<SchedulerAccountCollectionRecord> Collections { get; } = new();
    private ScheduledJobRowViewModel? _selected;
    private bool _isBusy;
    /// <summary>
    /// Null means the next save creates a job. Edit sets it, and a successful save sets it to the
    /// saved id, so a second save updates the same job.
    /// </summary>
    private long? _editingId;
    /// <summary>
    /// Concurrency token taken from the edited job or from the last save result. It is handed back
    /// so the store can report a conflicting edit.
    /// </summary>
    private byte[]? _rowVersion;
    private string? _runtimeErrorMessage;
    public TemplateBindingEditorViewModel? DeliverySettings { get; set; }
    /// <summary>
    /// Edit needs a selection, so changing Selected re-evaluates EditCommand.
    /// </summary>
    public ScheduledJobRowViewModel? Selected { get => _selected; set { _selected = value; OnPropertyChanged(); EditCommand.RaiseCanExecuteChanged(); } }
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            OnPropertyChanged();
            // CanEditEditor is derived from IsBusy, so it is notified together with it.
            OnPropertyChanged(nameof(CanEditEditor));
            NewCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged(); EditCommand.RaiseCanExecuteChanged(); SaveCommand.RaiseCanExecuteChanged();
        }
    }
    public bool CanEditEditor => !IsBusy;
    public bool IsAccountTarget => SelectedTargetKind == ScheduledTargetKind.Account;
    public bool IsCollectionTarget => SelectedTargetKind == ScheduledTargetKind.Collection;
    public bool IsPhoneTarget => SelectedTargetKind == ScheduledTargetKind.PhoneNumber;
    /// <summary>
    /// Recurrence description and time-zone id joined by a dash. The TimeZone and
    /// SelectedRecurrence setters notify it.
    /// </summary>
    public string ScheduleSummary => SchedulerLabels.Describe(SelectedRecurrence) + " — " + TimeZone;
    /// <summary>
    /// Three cases: a blank reference shows a prompt; a reference resolved to a loaded account
    /// shows its name and number; anything else, including a resolved collection, shows the raw
    /// reference.
    /// </summary>
    public string SavedTargetDescription => string.IsNullOrWhiteSpace(TargetReference)
        ? "اختر الهدف المطلوب."
        : SelectedAccountTarget is { } account
            ? "الحساب الحالي: " + account.AccountName + " — " + account.AccountNumber
            : "المرجع الحالي: " + TargetReference + " — يُحفظ كما هو ما لم تختر هدفًا آخر.";
    public SchedulerTargetOption? SelectedAccountTarget
    {
        get => _selectedAccountTarget;
        set
        {
            // Null, the current value and edits while busy are ignored, so a null pushed by a
            // binding leaves the reference untouched.
            if (!CanEditEditor || value is null || Equals(_selectedAccountTarget, value)) return;
            // The field is not set here. TargetReference's setter calls
            // SynchronizeTargetSelection, which resolves the account back out of Accounts.
            TargetReference = ScheduledAccountReference.ForLocalAccount(value.NotificationAccountId);
        }
    }
    public SchedulerAccountCollectionRecord? SelectedCollectionTarget
    {
        get => _selectedCollectionTarget;
        set
        {
            if (!CanEditEditor || value is null || Equals(_selectedCollectionTarget, value)) return;
            // Invariant-culture id text, the same form that SynchronizeTargetSelection compares
            // against.
            TargetReference = value.SchedulerAccountCollectionId.ToString(CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Resolves both selections from TargetReference and the current target kind. It writes the
    /// backing fields directly so the guarded setters are bypassed, then notifies. For example,
    /// with kind Collection and reference "7", the collection whose id is 7 is selected if it is
    /// loaded, and the account selection becomes null.
    /// </summary>
    private void SynchronizeTargetSelection()
    {
        // Trimmed only for matching; the stored reference keeps any surrounding spaces.
        var reference = TargetReference.Trim();
        var selectedAccount = IsAccountTarget &&
                              ScheduledAccountReference.TryGetLocalAccountId(reference, out var accountId)
            ? Accounts.FirstOrDefault(x => x.NotificationAccountId == accountId) : null;
        var selectedCollection = IsCollectionTarget
            ? Collections.FirstOrDefault(x => x.SchedulerAccountCollectionId.ToString(CultureInfo.InvariantCulture) == reference) : null;
        _selectedAccountTarget = selectedAccount;
        _selectedCollectionTarget = selectedCollection;
        OnPropertyChanged(nameof(SelectedAccountTarget));
        OnPropertyChanged(nameof(SelectedCollectionTarget));
        OnPropertyChanged(nameof(SavedTargetDescription));
    }

    /// <summary>
    /// Initial form values. New resets the form to the same values, so the two must change
    /// together.
    /// </summary>
    private string _displayName = "", _localTime = "09:00", _timeZone = "Arab Standard Time", _targetReference = "", _caption = "";
    private string _status = "";
    private string _runtimeHealthTitle = "جارٍ التحقق من حالة المجدول";
    private string _runtimeHealthDetail = "سيتم فحص الإعدادات وخدمة التشغيل عند تحميل الشاشة.";
    /// <summary>
    /// Colours are ARGB hex strings that the view binds to.
    /// </summary>
    private string _runtimeHealthColor = "#FF64748B";
    private bool _isEnabled = true;
    private ScheduledTaskKind _task = ScheduledTaskKind.SendMessageToAccount;
    private ScheduleRecurrenceKind _recurrence = ScheduleRecurrenceKind.Daily;
    private ScheduledTargetKind _target = ScheduledTargetKind.CurrentAccount;
    private ScheduledDestinationKind _destination = ScheduledDestinationKind.PrimaryChat;
    private ScheduleMisfirePolicy _misfire = ScheduleMisfirePolicy.Coalesce;
    private int _misfireMinutes = 15;
    private SchedulerTargetOption? _selectedAccountTarget;
    private SchedulerAccountCollectionRecord? _selectedCollectionTarget;
    public string DisplayName { get => _displayName; set { _displayName = value ?? ""; OnPropertyChanged(); SaveCommand.RaiseCanExecuteChanged(); } }
    public string LocalTime { get => _localTime; set { _localTime = value ?? ""; OnPropertyChanged(); } }
    public string TimeZone { get => _timeZone; set { _timeZone = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(ScheduleSummary)); } }
    /// <summary>
    /// Every change of the reference re-resolves the account and collection selections.
    /// </summary>
    public string TargetReference { get => _targetReference; set { _targetReference = value ?? ""; OnPropertyChanged(); SynchronizeTargetSelection(); } }
    public string Caption { get => _caption; set { _caption = value ?? ""; OnPropertyChanged(); } }
    public string Status { get => _status; private set { _status = value; OnPropertyChanged(); } }
    public string RuntimeHealthTitle
    {
        get => _runtimeHealthTitle;
        // The runtime health setters notify only on a real change, so a 15-second reload with an
        // unchanged banner raises no events.
        private set { if (_runtimeHealthTitle == value) return; _runtimeHealthTitle = value; OnPropertyChanged(); }
    }
    public string RuntimeHealthDetail
    {
        get => _runtimeHealthDetail;
        private set { if (_runtimeHealthDetail == value) return; _runtimeHealthDetail = value; OnPropertyChanged(); }
    }
    public string RuntimeHealthColor
    {
        get => _runtimeHealthColor;
        private set { if (_runtimeHealthColor == value) return; _runtimeHealthColor = value; OnPropertyChanged(); }
    }
    public string? RuntimeErrorMessage
    {
        get => _runtimeErrorMessage;
        private set { if (_runtimeErrorMessage == value) return; _runtimeErrorMessage = value; OnPropertyChanged(); }
    }
    public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }
    public ScheduledTaskKind SelectedTask { get => _task; set { _task = value; OnPropertyChanged(); } }
    public ScheduleRecurrenceKind SelectedRecurrence { get => _recurrence; set { _recurrence = value; OnPropertyChanged(); OnPropertyChanged(nameof(ScheduleSummary)); } }
    public ScheduledTargetKind SelectedTargetKind
    {
        get => _target;
        set
        {
            // Returning on the same value matters: setting the kind again would otherwise clear
            // the reference.
            if (_target == value) return;
            _target = value;
            // Clearing the reference goes through its setter, which also clears both resolved
            // selections.
            TargetReference = "";
            OnPropertyChanged();
            OnPropertyChanged(nameof(TargetReferenceHint));
            OnPropertyChanged(nameof(IsAccountTarget));
            OnPropertyChanged(nameof(IsCollectionTarget));
            OnPropertyChanged(nameof(IsPhoneTarget));
        }
    }
    public ScheduledDestinationKind SelectedDestination { get => _destination; set { _destination = value; OnPropertyChanged(); } }
    public ScheduleMisfirePolicy SelectedMisfirePolicy { get => _misfire; set { _misfire = value; OnPropertyChanged(); } }
    /// <summary>
    /// Held in minutes. Save multiplies by 60; Edit divides the stored seconds by 60 with integer
    /// division, so 90 seconds shows as 1 minute.
    /// </summary>
    public int MisfireWindowMinutes { get => _misfireMinutes; set { _misfireMinutes = value; OnPropertyChanged(); } }
    public string TargetReferenceHint => SelectedTargetKind switch { ScheduledTargetKind.CurrentAccount => "لا يلزم مرجع", ScheduledTargetKind.Account => "رقم NotificationAccountId أو رقم الحساب", ScheduledTargetKind.Collection => "رقم مجموعة الحسابات", ScheduledTargetKind.PhoneNumber => "رقم دولي", _ => "مرجع الهدف" };
    /// <summary>
    /// Starts the timer on the first call, then loads only while Jobs is empty. A store with no
    /// jobs is therefore read again on every call.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        if (!_monitoringStarted) { _monitoringStarted = true; _monitoringTimer.Start(); }
        if (Jobs.Count == 0) await LoadAsync().ConfigureAwait(true);
    }
    /// <summary>
    /// Async void handler. A tick that arrives while a load or save runs is skipped, so loads do
    /// not overlap. LoadAsync catches its own exceptions.
    /// </summary>
    private async void OnMonitoringTick(object? sender, EventArgs e) { if (!IsBusy) await LoadAsync().ConfigureAwait(true); }
    /// <summary>
    /// An empty property name means all properties changed. Only snapshot or health changes
    /// recompute the banner.
    /// </summary>
    private void OnWorkerPropertyChanged(object? sender, PropertyChangedEventArgs e) { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(WorkerMonitoringViewModel.Snapshot) || e.PropertyName == nameof(WorkerMonitoringViewModel.HealthState)) UpdateRuntimeHealth(); }
    private async Task LoadAsync()
    {
        // Disables all commands and clears the previous status while loading.
        IsBusy = true; Status = "";
        try
        {
            // All five reads start before any await so they run concurrently. If one fails,
            // WhenAll throws before any list is cleared, so the old rows stay on screen.
            var jobsTask = _store.ReadJobsAsync(); var executionsTask = _store.ReadLatestExecutionsAsync();
            var accountsTask = _store.ReadAccountTargetsAsync(); var collectionsTask = _store.ReadCollectionsAsync();
            var enabledTask = _settings is null ? Task.FromResult(true) : _settings.GetBooleanAsync("Scheduler.IsEnabled", false);
            await Task.WhenAll(jobsTask, executionsTask, accountsTask, collectionsTask, enabledTask).ConfigureAwait(true);
            // These awaits only read results that WhenAll has already completed.
            var jobs = await jobsTask.ConfigureAwait(true); _latestExecutions = await executionsTask.ConfigureAwait(true);
            var accounts = await accountsTask.ConfigureAwait(true); var collections = await collectionsTask.ConfigureAwait(true);
            _schedulerEnabled = await enabledTask.ConfigureAwait(true);
            // ToDictionary throws on a repeated ScheduledJobId, which ends in the catch block like
            // any other load failure.
            var executions = _latestExecutions.ToDictionary(x => x.ScheduledJobId);
            // The selected id is saved before clearing so the selection can be restored by id. A
            // job that no longer exists leaves Selected null.
            var selectedId = Selected?.Id; Jobs.Clear();
            foreach (var job in jobs) Jobs.Add(new ScheduledJobRowViewModel(job, executions.TryGetValue(job.ScheduledJobId, out var execution) ? execution : null));
            Selected = Jobs.FirstOrDefault(x => x.Id == selectedId);
            Accounts.Clear();
            foreach (var account in accounts) Accounts.Add(account);
            Collections.Clear();
            foreach (var collection in collections) Collections.Add(collection);
            // The account and collection lists were just replaced, so the target selections are
            // resolved again against them.
            SynchronizeTargetSelection();
            Status = "تم تحميل " + Jobs.Count + " جدول. NextRun يعرض بالتوقيت المحلي وUTC.";
            // Runs last because it reads the new execution list, the new rows and the setting.
            UpdateRuntimeHealth();
        }
        catch (Exception ex) { Status = "تعذر تحميل الجداول من قاعدة المنتج."; LogFailure(ex, "LoadSchedules"); SetRuntimeHealth("تعذر فحص حالة المجدول", "تعذر قراءة إعدادات المجدول أو سجل التنفيذ. تحقق من اتصال قاعدة البيانات ثم أعد المحاولة.", "#FFDC2626", "تعذر فحص حالة المجدول؛ حالة التنفيذ الحالية غير معروفة."); }
        finally { IsBusy = false; }
    }
    private void New()
    {
        // Dropping the id and the row version makes the next save an insert.
        _editingId = null; _rowVersion = null;
        DisplayName = ""; LocalTime = "09:00"; TimeZone = "Arab Standard Time";
        SelectedTask = ScheduledTaskKind.SendMessageToAccount; SelectedRecurrence = ScheduleRecurrenceKind.Daily;
        SelectedTargetKind = ScheduledTargetKind.CurrentAccount; TargetReference = ""; SelectedDestination = ScheduledDestinationKind.PrimaryChat;
        Caption = ""; SelectedMisfirePolicy = ScheduleMisfirePolicy.Coalesce; MisfireWindowMinutes = 15; IsEnabled = true;
        Status = "جدول جديد.";
    }
    private void Edit()
    {
        if (Selected is null) return;
        var j = Selected.Source;
        _editingId = j.ScheduledJobId; _rowVersion = j.RowVersion;
        // Formatted as two-digit HH:mm, so seconds are dropped; 7:05:30 shows as "07:05".
        DisplayName = j.DisplayName; LocalTime = $"{j.LocalTime.Hour:00}:{j.LocalTime.Minute:00}"; TimeZone = j.TimeZoneId;
        // The kind is set before TargetReference because changing the kind clears the reference.
        SelectedTask = j.Task; SelectedRecurrence = j.Recurrence; SelectedTargetKind = j.TargetKind;
        TargetReference = j.TargetReference ?? ""; SelectedDestination = j.Destination; Caption = j.Caption ?? "";
        SelectedMisfirePolicy = j.MisfirePolicy; MisfireWindowMinutes = j.MisfireWindowSeconds / 60; IsEnabled = j.IsEnabled;
        Status = "تحرير الجدول #" + j.ScheduledJobId + ".";
    }
    private async Task SaveAsync()
    {
        // Each validation failure only sets Status and returns before IsBusy is touched.
        if (SelectedTargetKind != ScheduledTargetKind.CurrentAccount &&
            string.IsNullOrWhiteSpace(TargetReference))
        {
            Status = "اختر الحساب أو المجموعة، أو أدخل رقم الهاتف المطلوب.";
            return;
        }
        // Invariant parse followed by a range check. "9:30" becomes 9 h 30 min; a negative value
        // or one of a day or more, such as "1.02:00", is rejected.
        if (!TimeSpan.TryParse(LocalTime, CultureInfo.InvariantCulture, out var time) ||
            time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
        { Status = "الوقت غير صالح. استخدم HH:mm."; return; }
        // The window is limited to one day, 0 to 1440 minutes inclusive.
        if (MisfireWindowMinutes < 0 || MisfireWindowMinutes > 1440)
        { Status = "نافذة misfire يجب أن تكون بين 0 و1440 دقيقة."; return; }
        IsBusy = true;
        try
        {
            // A blank reference or caption is sent as null, and the window is sent in seconds, so
            // 15 minutes becomes 900. Parsed seconds are kept in the time of day.
            var result = await _store.SaveJobAsync(new SaveScheduledJobCommand(
                _editingId, DisplayName, SelectedTask, SelectedRecurrence, new TimeOfDay(time.Hours, time.Minutes, time.Seconds), TimeZone,
                SelectedTargetKind, string.IsNullOrWhiteSpace(TargetReference) ? null : TargetReference,
                SelectedDestination, string.IsNullOrWhiteSpace(Caption) ? null : Caption,
                SelectedMisfirePolicy, MisfireWindowMinutes * 60, IsEnabled, _operator, _rowVersion)).ConfigureAwait(true);
            // On a conflict the form keeps its contents and the user is told to reload.
            if (result.ConcurrencyConflict) { Status = "تم تعديل الجدول من مستخدم آخر؛ أعد التحميل."; return; }
            if (!result.Succeeded) { Status = "لم يتم حفظ الجدول."; return; }
            // The returned id and a copy of the new row version are kept so that a later save
            // updates this job with the current token.
            Status = "تم حفظ الجدول وتسجيل العملية في سجل التدقيق."; _editingId = result.ScheduledJobId; _rowVersion = result.RowVersion?.ToArray();
            // Reloads while already busy. LoadAsync clears IsBusy in its finally block, and this
            // method clears it again in its own.
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { Status = "تعذر حفظ الجدول."; LogFailure(ex, "SaveSchedule"); }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Only "LoadSchedules" maps to the load error code; any other operation name gets the save
    /// code. The current Status is passed in, and Status is then replaced by the reporter's display
    /// text.
    /// </summary>
    private void LogFailure(Exception exception, string operation)
    {
        Status = DesktopUiFailureReporter.Capture(
            _logger,
            exception,
            operation,
            operation == "LoadSchedules" ? "SCHEDULES_LOAD_FAILED" : "SCHEDULE_SAVE_FAILED",
            Status,
            "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
    }

    /// <summary>
    /// Checks run in priority order and the first match sets the banner: disabled setting, worker
    /// health, final failure, retrying, skipped, no enabled jobs, and finally the healthy state
    /// with the next run.
    /// </summary>
    private void UpdateRuntimeHealth()
    {
        if (_schedulerEnabled is false)
        {
            SetRuntimeHealth("المجدول متوقف من الإعدادات", "الإعداد Scheduler.IsEnabled غير مفعّل؛ لن تُنفذ أي مهمة حتى تفعيله.", "#FFDC2626", "المجدول متوقف من الإعدادات ولن تُنفذ المهام المجدولة.");
            return;
        }
        if (_worker is not null)
        {
            // States not listed here map to the default tuple, whose null title skips the worker
            // branch.
            var (title, detail, color) = _worker.HealthState switch
            {
                WorkerHealthState.Stale => (
                    "خدمة التشغيل متأخرة",
                    "نبض Worker متأخر وقد تتأخر المهام المجدولة.",
                    "#FFD97706"),
                WorkerHealthState.Degraded => (
                    "المجدول لا يستجيب",
                    "خدمة Worker تعمل ظاهريًا لكن نبض المعالجة متوقف؛ راجع حالة الخدمة والسجلات.",
                    "#FFDC2626"),
                WorkerHealthState.Stopped => (
                    "المجدول متوقف",
                    "خدمة Worker متوقفة؛ لن تُنفذ المهام المجدولة حتى تشغيلها.",
                    "#FFDC2626"),
                WorkerHealthState.NotInstalled => (
                    "المجدول غير متاح",
                    "خدمة Worker غير مثبتة؛ لن تعمل المهام المجدولة في الخلفية.",
                    "#FFDC2626"),
                WorkerHealthState.Unknown => (
                    "تعذر التحقق من المجدول",
                    "خدمة Worker تعمل لكن تعذر التحقق من نبضها في قاعدة البيانات.",
                    "#FFEA580C"),
                _ => default
            };
            if (!string.IsNullOrWhiteSpace(title))
            {
                SetRuntimeHealth(title, detail, color, detail);
                return;
            }
        }

        // When several executions match, the first one in the order the store returned is
        // reported; the same holds for the retrying and skipped checks.
        var failed = _latestExecutions.FirstOrDefault(x => x.State == ScheduledExecutionState.FailedFinal);
        if (failed is not null)
        {
            var code = string.IsNullOrWhiteSpace(failed.ErrorCode) ? "SCHEDULE_FAILED" : failed.ErrorCode;
            SetRuntimeHealth(
                "فشل نهائي في مهمة مجدولة",
                $"توقفت المهمة #{failed.ScheduledJobId} بعد استنفاد المحاولات. رمز الخطأ: {code}.",
                "#FFDC2626",
                $"فشل نهائي في المهمة المجدولة #{failed.ScheduledJobId}. رمز الخطأ: {code}.");
            return;
        }
        var retrying = _latestExecutions.FirstOrDefault(x => x.State == ScheduledExecutionState.Retrying);
        if (retrying is not null)
        {
            SetRuntimeHealth("مهمة بانتظار إعادة المحاولة", $"تعذر تنفيذ المهمة #{retrying.ScheduledJobId} مؤقتًا وستتم إعادة المحاولة تلقائيًا.", "#FFD97706", $"المهمة المجدولة #{retrying.ScheduledJobId} بانتظار إعادة المحاولة بعد فشل مؤقت.");
            return;
        }
        var skipped = _latestExecutions.FirstOrDefault(x => x.State == ScheduledExecutionState.Skipped);
        if (skipped is not null)
        {
            SetRuntimeHealth("تم تجاوز موعد مجدول", $"لم تُنفذ المهمة #{skipped.ScheduledJobId} لأن موعدها فات وفق سياسة تجاوز المواعيد. راجع وقت التشغيل والمهلة.", "#FFD97706", $"تم تجاوز موعد المهمة المجدولة #{skipped.ScheduledJobId} دون تنفيذها.");
            return;
        }
        // Only enabled rows count; disabled jobs never set the next-run text.
        var enabled = Jobs.Where(x => x.Enabled).ToArray();
        if (enabled.Length == 0)
        {
            SetRuntimeHealth("لا توجد مهام مجدولة مفعّلة", "خدمة المجدول جاهزة، لكن لن يحدث تنفيذ حتى تفعيل مهمة واحدة على الأقل.", "#FFD97706", null);
            return;
        }
        // The enabled job with the earliest NextRunUtc supplies the local next-run time shown in
        // the healthy banner.
        var next = enabled.OrderBy(x => x.Source.NextRunUtc).First();
        SetRuntimeHealth("المجدول يعمل بصورة سليمة", "Worker متصل والإعداد مفعّل. التشغيل القادم: " + next.NextLocal + ".", "#FF16A34A", null);
    }
    /// <summary>
    /// A null error clears RuntimeErrorMessage, which the no-enabled-jobs and healthy states rely
    /// on.
    /// </summary>
    private void SetRuntimeHealth(string title, string detail, string color, string? error) { RuntimeHealthTitle = title; RuntimeHealthDetail = detail; RuntimeHealthColor = color; RuntimeErrorMessage = error; }
    /// <summary>
    /// Refused commands report the ManageSchedules denial through Status, the same text area that
    /// load and save failures use.
    /// </summary>
    private void Deny(OperationalAuthorizationDecision decision)
    {
        Status = DesktopUiFailureReporter.AuthorizationDenied(
            _logger,
            OperationalOperation.ManageSchedules,
            decision).DisplayText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Stops the timer and removes both handlers. Without this the worker's event would keep this
    /// view model reachable.
    /// </summary>
    public void Dispose() { _monitoringTimer.Stop(); _monitoringTimer.Tick -= OnMonitoringTick; if (_worker is not null) _worker.PropertyChanged -= OnWorkerPropertyChanged; }
    /// <summary>
    /// CallerMemberName fills in the name of the calling property when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}
