/*
 * Drives a WPF scheduler screen. It loads scheduled jobs, their latest executions, account
 * targets, collections and the scheduler-enabled setting from a store into observable collections.
 * An editor's fields are copied from the selected job by Edit, reset by New and written back by
 * SaveAsync. Loads and commands check the ManageScheduler authorization; each authorization change
 * bumps an access generation so in-flight loads drop their results, and losing access clears the
 * lists and editor. A 15-second timer started by EnsureLoadedAsync reloads while the editor is
 * closed, and runtime health text is recomputed after loads and on worker monitor changes.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.ComponentModel; using System.Linq; using System.Runtime.CompilerServices; using System.Threading; using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility; using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Security; using System.Globalization; using System.Windows.Threading;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

public sealed class SchedulerViewModel:INotifyPropertyChanged,IDisposable{
/// <summary>
/// _pendingManualRequests maps a job id to the Guid sent with its run-now request. The entry is
/// removed only after the store answers, so if a request throws, the next attempt for the same job
/// reuses the same Guid.
/// </summary>
private readonly ISchedulerStore _store; private readonly IWorkerServiceStatusReader? _serviceStatus; private readonly IUserDialogService _dialogs; private readonly Dictionary<long,Guid> _pendingManualRequests=[]; private readonly IProductSettingReader? _settings;
private readonly WorkerMonitoringViewModel? _worker; private readonly string _operator;
private readonly ILogger<SchedulerViewModel> _logger; private readonly IOperationalAuthorizationPolicy _authorization;
/// <summary>
/// _monitoringStarted keeps EnsureLoadedAsync from starting the timer more than once.
/// </summary>
private readonly DispatcherTimer _monitoringTimer; private bool _monitoringStarted;
private bool? _schedulerEnabled; private IReadOnlyList<ScheduledExecutionSummary> _latestExecutions=[];
/// <summary>
/// _accessGeneration counts authorization changes so LoadAsync can tell whether access changed
/// while it awaited. _editorResetVersion counts editor resets caused by lost access, which
/// SaveAsync checks after its awaits. _savedVersion counts completed saves.
/// </summary>
private ScheduledJobRowViewModel? _selected; private bool _isBusy; private long _accessGeneration; private long _savedVersion; private long _editorResetVersion; private bool _isEnabled=true;
/// <summary>
/// _rowVersion is the concurrency token of the job being edited; it is null for a new job and is
/// sent with SaveJobAsync.
/// </summary>
private long? _editingId; private byte[]? _rowVersion;
private string _displayName=""; private string _localTime="09:00"; private string _timeZone="Arab Standard Time"; private string _targetReference=""; private string _caption=""; private string _status="";
private string _runtimeHealthTitle="جارٍ التحقق من حالة المجدول"; private string _runtimeHealthDetail="سيتم فحص الإعدادات وخدمة التشغيل عند تحميل الشاشة."; private string _runtimeHealthColor="#FF64748B"; private string? _runtimeErrorMessage;
private ScheduledTaskKind _task=ScheduledTaskKind.BalanceConfirmation; private ScheduleRecurrenceKind _recurrence=ScheduleRecurrenceKind.Daily; private ScheduledTargetKind _target=ScheduledTargetKind.AllAccounts; private ScheduledDestinationKind _destination=ScheduledDestinationKind.PrivateOnly; private ScheduleMisfirePolicy _misfire=ScheduleMisfirePolicy.Skip; private int _misfireMinutes=15;
private SchedulerTargetOption? _selectedAccountTarget; private SchedulerAccountCollectionRecord? _selectedCollectionTarget;
public SchedulerCollectionsViewModel CollectionEditor { get; }
/// <summary>
/// Opening or closing the collection editor flips CanEditEditor, so every command is asked to
/// requery its enabled state.
/// </summary>
private void OnCollectionEditorChanged(object? sender,PropertyChangedEventArgs args){
OnPropertyChanged(nameof(CanEditEditor));
NewCommand?.RaiseCanExecuteChanged();EditCommand?.RaiseCanExecuteChanged();
SaveCommand?.RaiseCanExecuteChanged();RefreshCommand?.RaiseCanExecuteChanged();
RunNowCommand?.RaiseCanExecuteChanged();}
/// <summary>
/// Runs when the collection editor confirms a selection: Collections is refilled from the editor's
/// list. Single throws if the confirmed id is not in that list.
/// </summary>
private void OnCollectionSaved(SchedulerAccountCollectionRecord saved){
if(!CanManage)return;
Collections.Clear();
foreach(var row in CollectionEditor.Collections)Collections.Add(row);
// Goes through the SelectedCollectionTarget setter, which only rewrites TargetReference while
// CanEditEditor holds and the value differs from the current one.
if(IsCollectionTarget)
SelectedCollectionTarget=Collections.Single(row=>
row.SchedulerAccountCollectionId==saved.SchedulerAccountCollectionId);}
public TemplateBindingEditorViewModel? DeliverySettings {get;set;}
/// <summary>
/// A blank operator name becomes "DesktopOperator"; other names are trimmed. Missing logger,
/// authorization and dialog services fall back to null or permissive instances, while missing
/// settings, worker or service-status readers stay null and change behaviour later.
/// </summary>
public SchedulerViewModel(ISchedulerStore store,string operatorName,ILogger<SchedulerViewModel>? logger=null,IOperationalAuthorizationPolicy? authorization=null,IProductSettingReader? settings=null,WorkerMonitoringViewModel? worker=null,IWorkerServiceStatusReader? serviceStatus=null,IUserDialogService? dialogs=null){
_store=store; _serviceStatus=serviceStatus; _dialogs=dialogs??NullUserDialogService.Instance; _settings=settings; _worker=worker; _operator=string.IsNullOrWhiteSpace(operatorName)?"DesktopOperator":operatorName.Trim();
_logger=logger??Microsoft.Extensions.Logging.Abstractions.NullLogger<SchedulerViewModel>.Instance;
_authorization=authorization??PermissiveOperationalAuthorizationPolicy.Instance;
// The collection editor shares the store, operator, authorization policy and logger, and its
// events are unsubscribed again in Dispose.
CollectionEditor=new(_store,_operator,_authorization,_logger);
CollectionEditor.SelectionConfirmed+=OnCollectionSaved;
CollectionEditor.PropertyChanged+=OnCollectionEditorChanged;
Tasks=new(Enum.GetValues(typeof(ScheduledTaskKind)).Cast<ScheduledTaskKind>());
Recurrences=new(Enum.GetValues(typeof(ScheduleRecurrenceKind)).Cast<ScheduleRecurrenceKind>());
TargetKinds=new(Enum.GetValues(typeof(ScheduledTargetKind)).Cast<ScheduledTargetKind>());
Destinations=new(Enum.GetValues(typeof(ScheduledDestinationKind)).Cast<ScheduledDestinationKind>());
MisfirePolicies=new(Enum.GetValues(typeof(ScheduleMisfirePolicy)).Cast<ScheduleMisfirePolicy>());
// Each command is gated by the ManageScheduler operation, and a denial is routed to Deny, which
// writes the reason into Status.
RefreshCommand=new(LoadAsync,()=>CanEditEditor,_authorization,OperationalOperation.ManageScheduler,Deny);
NewCommand=new(_=>New(),_=>CanEditEditor,_authorization,OperationalOperation.ManageScheduler,Deny);
EditCommand=new(_=>Edit(),_=>Selected is not null&&CanEditEditor,_authorization,OperationalOperation.ManageScheduler,Deny);
SaveCommand=new(SaveAsync,()=>CanEditEditor&&!string.IsNullOrWhiteSpace(DisplayName),_authorization,OperationalOperation.ManageScheduler,Deny);
RunNowCommand=new(RunNowAsync,CanRunNow,_authorization,OperationalOperation.ManageScheduler,Deny);
// The timer is only created here; it starts in EnsureLoadedAsync and stops in Dispose.
_monitoringTimer=new(DispatcherPriority.Background) {Interval=TimeSpan.FromSeconds(15)};
_monitoringTimer.Tick+=OnMonitoringTick;
if(_worker is not null)_worker.PropertyChanged+=OnWorkerPropertyChanged;
_authorization.Changed+=OnAuthorizationChanged;
}
/// <summary>
/// Evaluated on every read, so it always reflects the current policy rather than a cached value.
/// </summary>
public bool CanManage=>_authorization.Authorize(
OperationalOperation.ManageScheduler).Allowed;
public bool IsLoading { get; private set; }
public bool HasLoaded { get; private set; }
public string?LoadError { get; private set; }
public bool IsEditorOpen { get; set; }
public long?EditingJobId=>_editingId;
public long SavedVersion=>_savedVersion;
public long EditorResetVersion=>_editorResetVersion;
/// <summary>
/// True only after a successful load in which the edited id is absent. For example, editing job 42
/// when the load returned jobs 7 and 9 gives true; before any load, or after a failed one, it stays
/// false.
/// </summary>
public bool IsEditingJobMissing=>
_editingId is { } id&&HasLoaded&&LoadError is null&&
Jobs.All(row=>row.Id!=id);
/// <summary>
/// True when the edited job's row reports CanRequestRun false; if the row is missing, the pattern
/// does not match and the result is false.
/// </summary>
public bool IsEditingExecutionActive=>
_editingId is { } id&&
Jobs.FirstOrDefault(row=>row.Id==id)is { CanRequestRun:false};
/// <summary>
/// Reloads, then reopens the same job in the editor. If the job vanished, the editor keeps its
/// fields and Status says so.
/// </summary>
public async Task ReloadEditingAsync(){
if(IsBusy||!CanManage||_editingId is not {} id) return;
await LoadAsync();
if(LoadError is null&&CanManage){
Selected=Jobs.FirstOrDefault(row=>row.Id==id);
if(Selected is not null) Edit();
else {Status=ReplacementText.TaskReloadMissing;
OnPropertyChanged(null);}
}}
/// <summary>
/// Runs on any policy change. The generation is bumped first so that pending loads discard their
/// results even when access remains.
/// </summary>
private void OnAuthorizationChanged(object?sender,EventArgs args){
_accessGeneration++;
if(!CanManage){
// Bumping the reset version makes an in-flight SaveAsync stop before it touches Status or reloads.
_editorResetVersion++;
Jobs.Clear();
Accounts.Clear();
Collections.Clear();
_latestExecutions=[];
// New clears the editor fields and the editing id before the editor is marked closed.
New();
IsEditorOpen=false;
LoadError=null;
HasLoaded=false;
}
OnPropertyChanged(null);}
public ObservableCollection<ScheduledJobRowViewModel> Jobs{get;}=[];
public ObservableCollection<SchedulerTargetOption> Accounts{get;}=[];
public ObservableCollection<SchedulerAccountCollectionRecord> Collections{get;}=[];
public ObservableCollection<ScheduledTaskKind>Tasks{get;}public ObservableCollection<ScheduleRecurrenceKind>Recurrences{get;}public ObservableCollection<ScheduledTargetKind>TargetKinds{get;}public ObservableCollection<ScheduledDestinationKind>Destinations{get;}public ObservableCollection<ScheduleMisfirePolicy>MisfirePolicies{get;}
/// <summary>
/// The Selected setter requeries EditCommand and RunNowCommand because both depend on whether a row
/// is selected.
/// </summary>
public AsyncRelayCommand RefreshCommand{get;}public RelayCommand NewCommand{get;}public RelayCommand EditCommand{get;}public AsyncRelayCommand SaveCommand{get;}public AsyncRelayCommand RunNowCommand{get;}public ScheduledJobRowViewModel? Selected { get=>_selected; set{_selected=value;OnPropertyChanged();EditCommand.RaiseCanExecuteChanged();RunNowCommand.RaiseCanExecuteChanged();} }
/// <summary>
/// Setting IsBusy requeries all five commands and CanEditEditor, so no command can start while a
/// load, save or run request is in progress.
/// </summary>
public bool IsBusy { get=>_isBusy; private set { _isBusy = value; OnPropertyChanged();OnPropertyChanged(nameof(CanEditEditor));NewCommand.RaiseCanExecuteChanged();RefreshCommand.RaiseCanExecuteChanged();EditCommand.RaiseCanExecuteChanged();RunNowCommand.RaiseCanExecuteChanged();SaveCommand.RaiseCanExecuteChanged(); } }
public bool CanEditEditor=>!IsBusy&&!CollectionEditor.IsOpen;public bool IsAccountTarget=>SelectedTargetKind==ScheduledTargetKind.Account;public bool IsCollectionTarget=>SelectedTargetKind==ScheduledTargetKind.AccountCollection;public bool IsPhoneTarget=>SelectedTargetKind==ScheduledTargetKind.PhoneNumber;
public string ScheduleSummary=>SchedulerLabels.Describe(SelectedRecurrence)+" — "+TimeZone;
/// <summary>
/// Has three cases: with a reference that resolves to a loaded account, it shows that account; with
/// any other reference, it shows the raw text, kept on save; with an empty reference, it prompts
/// for a choice.
/// </summary>
public string SavedTargetDescription=>
!string.IsNullOrWhiteSpace(TargetReference)
? SelectedAccountTarget is { } account
? "الحساب الحالي: "+account.AccountName+" — "+account.AccountNumber
: "المرجع الحالي: "+TargetReference+" — يُحفظ كما هو ما لم تختر هدفًا آخر."
: "اختر الهدف المطلوب.";
/// <summary>
/// The setter never stores the field directly. It rewrites TargetReference, and
/// SynchronizeTargetSelection then resolves the field from Accounts. Null values are ignored, and
/// so are writes made while the editor is locked.
/// </summary>
public SchedulerTargetOption? SelectedAccountTarget {get=>_selectedAccountTarget;set {
if(!CanEditEditor||value is null||Equals(_selectedAccountTarget,value))return;
TargetReference=ScheduledAccountReference.ForLocalAccount(
value.NotificationAccountId);}}
/// <summary>
/// The collection is stored as its id in invariant culture; for example, collection 12 becomes
/// TargetReference "12".
/// </summary>
public SchedulerAccountCollectionRecord? SelectedCollectionTarget {
get=>_selectedCollectionTarget;
set {
if(!CanEditEditor||value is null||
Equals(_selectedCollectionTarget,value))return;
TargetReference=value.SchedulerAccountCollectionId.ToString(CultureInfo.InvariantCulture);}}
/// <summary>
/// Rebuilds both selections from the trimmed TargetReference. The account selection resolves only
/// when the target kind is Account and the reference parses as a local account id. The collection
/// selection resolves only for a collection target whose id text equals the reference. Otherwise
/// both stay null.
/// </summary>
private void SynchronizeTargetSelection(){
var reference=TargetReference.Trim();
_selectedAccountTarget=IsAccountTarget&&
ScheduledAccountReference.TryGetLocalAccountId(reference,out long accountId)
? Accounts.FirstOrDefault(x=>x.NotificationAccountId==accountId)
: null;
_selectedCollectionTarget=IsCollectionTarget
? Collections.FirstOrDefault(x=>
x.SchedulerAccountCollectionId.ToString(CultureInfo.InvariantCulture)==
reference)
: null;
OnPropertyChanged(nameof(SelectedAccountTarget));
OnPropertyChanged(nameof(SelectedCollectionTarget));
OnPropertyChanged(nameof(SavedTargetDescription));}
/// <summary>
/// Every TargetReference write re-derives the account and collection selections, so the combo boxes
/// follow typed or loaded references.
/// </summary>
public string DisplayName { get=>_displayName; set { _displayName = value ?? ""; OnPropertyChanged();SaveCommand.RaiseCanExecuteChanged(); } }public string LocalTime { get=>_localTime; set { _localTime = value ?? ""; OnPropertyChanged(); } }public string TimeZone { get=>_timeZone; set { _timeZone = value ?? ""; OnPropertyChanged();OnPropertyChanged(nameof(ScheduleSummary)); } }public string TargetReference { get=>_targetReference; set { _targetReference = value ?? ""; OnPropertyChanged();SynchronizeTargetSelection(); } }public string Caption { get=>_caption; set { _caption = value ?? ""; OnPropertyChanged(); } }public string Status { get=>_status; private set { _status = value; OnPropertyChanged(); } }
public string RuntimeHealthTitle { get=>_runtimeHealthTitle; private set { if(_runtimeHealthTitle==value)return; _runtimeHealthTitle=value; OnPropertyChanged(); } }
public string RuntimeHealthDetail { get=>_runtimeHealthDetail; private set { if(_runtimeHealthDetail==value)return; _runtimeHealthDetail=value; OnPropertyChanged(); } }
public string RuntimeHealthColor { get=>_runtimeHealthColor; private set { if(_runtimeHealthColor==value)return; _runtimeHealthColor=value; OnPropertyChanged(); } }
/// <summary>
/// Changing SelectedTargetKind clears TargetReference, so Edit must set the kind before the
/// reference, or the loaded reference would be wiped.
/// </summary>
public string? RuntimeErrorMessage { get=>_runtimeErrorMessage; private set { if(_runtimeErrorMessage==value)return; _runtimeErrorMessage=value; OnPropertyChanged(); } }public bool IsEnabled { get=>_isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }public Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind SelectedTask { get=>_task; set { _task = value; OnPropertyChanged(); } }public Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind SelectedRecurrence { get=>_recurrence; set { _recurrence = value; OnPropertyChanged(); OnPropertyChanged(nameof(ScheduleSummary)); } }public Cyrilia.WhatsApp.Application.Scheduling.ScheduledTargetKind SelectedTargetKind { get=>_target; set { if(_target==value)return;_target=value;TargetReference=""; OnPropertyChanged();OnPropertyChanged(nameof(TargetReferenceHint));OnPropertyChanged(nameof(IsAccountTarget));OnPropertyChanged(nameof(IsCollectionTarget));OnPropertyChanged(nameof(IsPhoneTarget)); } }public Cyrilia.WhatsApp.Application.Scheduling.ScheduledDestinationKind SelectedDestination { get=>_destination; set { _destination = value; OnPropertyChanged(); } }public Cyrilia.WhatsApp.Application.Scheduling.ScheduleMisfirePolicy SelectedMisfirePolicy { get=>_misfire; set { _misfire = value; OnPropertyChanged(); } }public int MisfireWindowMinutes { get=>_misfireMinutes; set { _misfireMinutes = value; OnPropertyChanged(); } }
public string TargetReferenceHint=>SelectedTargetKind switch {ScheduledTargetKind.AllAccounts=> "لا يلزم مرجع", ScheduledTargetKind.Account=> ReplacementText.TaskIdentifierHint,ScheduledTargetKind.AccountCollection=> "رقم مجموعة الحسابات", ScheduledTargetKind.PhoneNumber=> "رقم دولي", _=> "مرجع الهدف"};
/// <summary>
/// Starts the monitoring timer once and loads only while Jobs is empty, so a store with no jobs is
/// reloaded on every call.
/// </summary>
public async Task EnsureLoadedAsync(CancellationToken ct = default)
{
if(!_monitoringStarted){_monitoringStarted=true;_monitoringTimer.Start();}
if(Jobs.Count==0)await LoadAsync().ConfigureAwait(true);
}
/// <summary>
/// The timer skips a tick while busy, while the editor is open, or without permission. This way a
/// reload never overwrites fields the user is editing.
/// </summary>
private async void OnMonitoringTick(object? sender,EventArgs e){
if(!IsBusy&&!IsEditorOpen&&CanManage)await LoadAsync().ConfigureAwait(true);
}
/// <summary>
/// A null or empty property name means every property changed, so health is recomputed then too.
/// </summary>
private void OnWorkerPropertyChanged(object? sender,PropertyChangedEventArgs e){ if(string.IsNullOrEmpty(e.PropertyName)||e.PropertyName==nameof(WorkerMonitoringViewModel.Snapshot)||e.PropertyName==nameof(WorkerMonitoringViewModel.HealthState))UpdateRuntimeHealth(); }
/// <summary>
/// Stops immediately without permission. It remembers the access generation so that results
/// arriving after an authorization change are discarded.
/// </summary>
private async Task LoadAsync(){
if(!CanManage) return;
var accessGeneration=_accessGeneration;
IsBusy=true;IsLoading=true;LoadError=null;OnPropertyChanged(null);Status="";
try{
// All five reads start before any await, so they run concurrently. The setting defaults to false
// when absent, while a missing settings reader counts as enabled here.
var jobsTask=_store.ReadJobsAsync(default);
var executionsTask=_store.ReadLatestExecutionsAsync(default);
var accountsTask=_store.ReadAccountTargetsAsync(default);
var collectionsTask=_store.ReadCollectionsAsync(default);
var enabledTask=_settings is null?Task.FromResult(true):_settings.GetBooleanAsync("Scheduler.IsEnabled",false,default);
await Task.WhenAll(jobsTask,executionsTask,accountsTask,collectionsTask,enabledTask).ConfigureAwait(true);
// Drops the results if authorization changed or was revoked while the reads were pending.
if(accessGeneration!=_accessGeneration||!CanManage)return;
var jobs=await jobsTask.ConfigureAwait(true);var executions=await executionsTask.ConfigureAwait(true);
_latestExecutions=executions;
var accounts=await accountsTask.ConfigureAwait(true);var collections=await collectionsTask.ConfigureAwait(true);
_schedulerEnabled=await enabledTask.ConfigureAwait(true);
// ToDictionary expects at most one latest execution per job. A duplicate job id throws and ends in
// the failure branch below.
var latest=executions.ToDictionary(x=>x.ScheduledJobId);var selectedId=Selected?.Id;Jobs.Clear();
foreach(var job in jobs)Jobs.Add(new(job,latest.TryGetValue(job.ScheduledJobId,out var e)?e:null));
// Restores the previous selection by id; it becomes null if that job is no longer returned.
Selected=Jobs.FirstOrDefault(x=>x.Id==selectedId);Accounts.Clear();
foreach(var account in accounts)Accounts.Add(account);
Collections.Clear();
foreach(var collection in collections)Collections.Add(collection);
// Runs after Accounts and Collections are refilled, so the editor's target selections resolve
// against the fresh lists.
SynchronizeTargetSelection();
HasLoaded=true;Status=string.Format(ReplacementText.TaskLoadedStatus,Jobs.Count);
UpdateRuntimeHealth();
}catch(Exception ex){
// A failure after an access change is silently ignored, like a stale success.
if(accessGeneration!=_accessGeneration||!CanManage)return;
LoadError=ReplacementText.TasksLoadFailed;
Status=ReplacementText.TaskLoadFailed;
LogFailure(ex,"LoadSchedules");
SetRuntimeHealth("تعذر فحص حالة المجدول","تعذر قراءة إعدادات المجدول أو سجل التنفيذ. تحقق من اتصال قاعدة البيانات ثم أعد المحاولة.","#FFDC2626","تعذر فحص حالة المجدول؛ حالة التنفيذ الحالية غير معروفة.");
}
finally{IsLoading=false;IsBusy=false;OnPropertyChanged(null);}
}
/// <summary>
/// Run-now requires an unlocked editor, a selected row that allows a run, a store that also
/// implements ISchedulerManualRunStore, and a service-status reader.
/// </summary>
private bool CanRunNow()=>CanEditEditor&&Selected is {CanRequestRun:true}&&_store is ISchedulerManualRunStore&&_serviceStatus is not null;
/// <summary>
/// Runs these steps in order: confirm with the user, check the enabled setting, check that the
/// worker service is running, re-authorize, then send the request. Any failed step sets Status and
/// stops.
/// </summary>
private async Task RunNowAsync(){
if(!CanRunNow())return;
// The selected row is captured before the awaits, so a reload during the dialog cannot change
// which job is requested.
var selected=Selected!;var access=_authorization.Authorize(OperationalOperation.ManageScheduler);if(!access.Allowed){Deny(access);return;}IsBusy=true;
try{
if(!await _dialogs.ConfirmAsync(
"تنفيذ المهمة الآن",
$"تنفيذ «{selected.Name}» مرة واحدة الآن؟\nالهدف: {selected.Target}\n" +
"سيتم استخدام إعدادات المهمة المحفوظة دون تغيير موعدها الدوري.")
.ConfigureAwait(true))return;
// Unlike LoadAsync, a missing settings reader counts as disabled here, so run-now is refused
// without one.
if(_settings is null||
!await _settings.GetBooleanAsync("Scheduler.IsEnabled",false,default)
.ConfigureAwait(true)){
Status="المجدول متوقف من الإعدادات. فعّله أولًا ثم أعد المحاولة.";
return;}
var serviceStatus=await _serviceStatus!.ReadStatusAsync(default)
.ConfigureAwait(true);
if(serviceStatus.Status!=WorkerServiceStatus.Running)
{Status=ReplacementText.TaskServiceRequired;return;}
// Authorization is checked again because it may have changed during the dialog and the status
// reads.
access=_authorization.Authorize(
OperationalOperation.ManageScheduler);
if(!access.Allowed){Deny(access);return;}
if(!_pendingManualRequests.TryGetValue(selected.Id,out var requestId))
_pendingManualRequests[selected.Id]=requestId=Guid.NewGuid();
var manualStore=(ISchedulerManualRunStore)_store;
// Sends the row version from the loaded row so that the store can answer with a concurrency
// conflict if the job changed since it was displayed.
var result=await manualStore.RequestRunNowAsync(
selected.Id,selected.Source.RowVersion,requestId,_operator,default)
.ConfigureAwait(true);
// Once the store has answered, the request id is dropped, so a later run-now for this job gets a
// new Guid.
_pendingManualRequests.Remove(selected.Id);
await LoadAsync().ConfigureAwait(true);
// Status is set after the reload because LoadAsync clears Status. Known error codes get specific
// messages, and any other failure gets a generic retry message.
Status=result.Succeeded
? ReplacementText.TaskRunRequested
: result.ErrorCode switch {
"EXECUTION_ACTIVE"=>
"يوجد تنفيذ لهذه المهمة بانتظار المعالجة أو إعادة المحاولة. لم يُنشأ طلب إضافي.",
"SCHEDULER_DISABLED"=>
"المجدول متوقف من الإعدادات. لم يُنشأ طلب تنفيذ.",
"CONCURRENCY_CONFLICT"=>
"تغيّرت المهمة منذ عرضها. راجع بياناتها المحدثة ثم أعد المحاولة.",
"JOB_NOT_FOUND"=>
"المهمة لم تعد موجودة. حدّث القائمة.",
_=>"تعذر طلب تنفيذ المهمة. حدّث القائمة ثم أعد المحاولة."};
}catch(Exception ex){
// An exception leaves the run's outcome unknown. The pending request id is kept, so a retry sends
// the same one.
Status=ReplacementText.TaskUncertainRun;LogFailure(ex,"RequestScheduledRun");
}finally{IsBusy=false;}}
private void New(){_editingId=null;_rowVersion=null;DisplayName="";LocalTime="09:00";TimeZone="Arab Standard Time";SelectedTask=ScheduledTaskKind.BalanceConfirmation;SelectedRecurrence=ScheduleRecurrenceKind.Daily;SelectedTargetKind=ScheduledTargetKind.AllAccounts;TargetReference="";SelectedDestination=ScheduledDestinationKind.PrivateOnly;Caption="";SelectedMisfirePolicy=ScheduleMisfirePolicy.Skip;MisfireWindowMinutes=15;IsEnabled=true;Status=ReplacementText.TaskNewStatus;OnPropertyChanged(nameof(EditingJobId));}
/// <summary>
/// The time is formatted with two digits, so 7:05 shows as "07:05". The misfire window uses integer
/// division, so 90 seconds becomes 1 minute.
/// </summary>
private void Edit(){if(Selected is null)return;var j=Selected.Source;_editingId=j.ScheduledJobId;_rowVersion=j.RowVersion;DisplayName=j.DisplayName;LocalTime=$"{j.LocalTime.Hour:00}:{j.LocalTime.Minute:00}";TimeZone=j.TimeZoneId;SelectedTask=j.Task;SelectedRecurrence=j.Recurrence;SelectedTargetKind=j.TargetKind;TargetReference=j.TargetReference??"";SelectedDestination=j.Destination;Caption=j.Caption??"";SelectedMisfirePolicy=j.MisfirePolicy;MisfireWindowMinutes=j.MisfireWindowSeconds/60;IsEnabled=j.IsEnabled;Status=string.Format(ReplacementText.TaskEditStatus,j.ScheduledJobId);OnPropertyChanged(nameof(EditingJobId));}
/// <summary>
/// Captures the reset version before validating, so a reset that happens during the store call is
/// detected.
/// </summary>
private async Task SaveAsync(){var resetVersion=_editorResetVersion;
if(IsEditingJobMissing){Status=ReplacementText.TaskReloadMissing;return;}
if(IsEditingExecutionActive){
Status=ReplacementText.TaskActiveLock;return;}
// Validation order: a reference is required for every target kind except AllAccounts; the time
// must parse in invariant culture within one day; the grace period must be 0 to 1440 minutes
// inclusive.
if(SelectedTargetKind!=ScheduledTargetKind.AllAccounts&&string.IsNullOrWhiteSpace(TargetReference))
{Status="اختر الحساب أو المجموعة، أو أدخل رقم الهاتف المطلوب.";return;}if(!TimeSpan.TryParse(LocalTime,CultureInfo.InvariantCulture,out var time)||time<TimeSpan.Zero||time>=TimeSpan.FromDays(1)){Status="الوقت غير صالح. استخدم HH:mm.";return;}var grace=MisfireWindowMinutes;if(grace is <0 or >1440){Status=ReplacementText.TaskGraceInvalid;return;}IsBusy=true;try{
// Blank reference and caption are sent as null, and minutes become seconds, so 15 is sent as 900.
var result=await _store.SaveJobAsync(new SaveScheduledJobCommand(_editingId,DisplayName,SelectedTask,SelectedRecurrence,new TimeOfDay(time.Hours,time.Minutes,time.Seconds),TimeZone,SelectedTargetKind,string.IsNullOrWhiteSpace(TargetReference)?null:TargetReference,SelectedDestination,string.IsNullOrWhiteSpace(Caption)?null:Caption,SelectedMisfirePolicy,MisfireWindowMinutes*60,IsEnabled,_operator,_rowVersion),default).ConfigureAwait(true);
if(resetVersion!=_editorResetVersion||!CanManage)return;
if(result.ConcurrencyConflict){Status=ReplacementText.TaskChanged;return;}
if(!result.Succeeded){Status=result.ErrorCode=="EXECUTION_ACTIVE"?"لا يمكن تعديل المهمة أثناء وجود تنفيذ معلّق أو جارٍ. انتظر انتهاءه ثم أعد المحاولة.":ReplacementText.TaskNotSaved;return;}
Status=ReplacementText.TaskSavedStatus;
_editingId=result.ScheduledJobId;
// The returned row version is copied into the editor state, so the next save sends the new token
// instead of the stale one.
_rowVersion=result.RowVersion?.ToArray();
await LoadAsync().ConfigureAwait(true);
if(resetVersion!=_editorResetVersion||!CanManage)return;
// The reload clears Status, so the final message is written afterwards. It reports whether the
// reload also succeeded.
_savedVersion++;Status=LoadError is null?ReplacementText.TaskSaved:ReplacementText.TaskSavedReloadFailed;OnPropertyChanged(null);
}catch(Exception ex){
if(resetVersion!=_editorResetVersion||!CanManage)return;
Status=ReplacementText.TaskSaveError;LogFailure(ex,"SaveSchedule");}
finally{IsBusy=false;}}
/// <summary>
/// The error code is chosen by operation name: LoadSchedules gets SCHEDULES_LOAD_FAILED, and every
/// other operation, including run-now, gets SCHEDULE_SAVE_FAILED. Status is replaced by the
/// reporter's display text.
/// </summary>
private void LogFailure(Exception exception,string operation)=>Status =DesktopUiFailureReporter.Capture(_logger,exception,operation,operation=="LoadSchedules" ? "SCHEDULES_LOAD_FAILED":"SCHEDULE_SAVE_FAILED",Status,"تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
/// <summary>
/// Health is checked in this order: scheduler disabled in settings, then an unhealthy worker state,
/// then a dead-letter, retry or skipped execution, then no enabled jobs, then healthy. A worker
/// state outside the listed cases yields a null title and falls through to the later checks.
/// </summary>
private void UpdateRuntimeHealth(){if(_schedulerEnabled is false){SetRuntimeHealth("المجدول متوقف من الإعدادات",ReplacementText.SchedulerDisabledAdvice,"#FFDC2626","المجدول متوقف من الإعدادات ولن تُنفذ المهام المجدولة.");return;}if(_worker is not null){var act=_worker.HealthState switch{WorkerHealthState.Degraded=>("خدمة التشغيل متأخرة",ReplacementText.SchedulerDelayedAdvice,"#FFD97706"),WorkerHealthState.Unresponsive=>("المجدول لا يستجيب",ReplacementText.SchedulerNoResponseAdvice,"#FFDC2626"),WorkerHealthState.Stopped=>("المجدول متوقف",ReplacementText.SchedulerStoppedAdvice,"#FFDC2626"),WorkerHealthState.NotInstalled=>("المجدول غير متاح",ReplacementText.SchedulerNotInstalledAdvice,"#FFDC2626"),WorkerHealthState.DatabaseUnavailable=>("تعذر التحقق من المجدول",ReplacementText.SchedulerDbUnavailableAdvice,"#FFEA580C"),_=>((string)null,"","")};if(!string.IsNullOrWhiteSpace(act.Item1)){SetRuntimeHealth(act.Item1,act.Item2,act.Item3,act.Item2);return;}}
// Only the first dead-letter execution in the loaded list is reported; a blank error code shows as
// SCHEDULE_FAILED.
var failed=_latestExecutions.FirstOrDefault(x=>x.State==ScheduledExecutionState.DeadLetter);if(failed is not null){var code=string.IsNullOrWhiteSpace(failed.ErrorCode)?"SCHEDULE_FAILED":failed.ErrorCode;SetRuntimeHealth("فشل نهائي في مهمة مجدولة",$"توقفت المهمة #{failed.ScheduledJobId} بعد استنفاد المحاولات. رمز الخطأ: {code}.","#FFDC2626",$"فشل نهائي في المهمة المجدولة #{failed.ScheduledJobId}. رمز الخطأ: {code}.");return;}
var waiting=_latestExecutions.FirstOrDefault(x=>x.State==ScheduledExecutionState.RetryScheduled);if(waiting is not null){SetRuntimeHealth("مهمة بانتظار إعادة المحاولة",$"تعذر تنفيذ المهمة #{waiting.ScheduledJobId} مؤقتًا وستتم إعادة المحاولة تلقائيًا.","#FFD97706",$"المهمة المجدولة #{waiting.ScheduledJobId} بانتظار إعادة المحاولة بعد فشل مؤقت.");return;}
var skipped=_latestExecutions.FirstOrDefault(x=>x.State==ScheduledExecutionState.Skipped);if(skipped is not null){SetRuntimeHealth("تم تجاوز موعد مجدول",$"لم تُنفذ المهمة #{skipped.ScheduledJobId} لأن موعدها فات وفق سياسة تجاوز المواعيد. راجع وقت التشغيل والمهلة.","#FFD97706",$"تم تجاوز موعد المهمة المجدولة #{skipped.ScheduledJobId} دون تنفيذها.");return;}
var enabled=Jobs.Where(x=>x.Enabled).ToArray();
// When at least one job is enabled, the healthy message names the enabled job with the earliest
// NextRunUtc.
if(enabled.Length==0){SetRuntimeHealth("لا توجد مهام مجدولة مفعّلة","خدمة المجدول جاهزة، لكن لن يحدث تنفيذ حتى تفعيل مهمة واحدة على الأقل.","#FFD97706",null);return;}var next=enabled.OrderBy(x=>x.Source.NextRunUtc).First();SetRuntimeHealth("المجدول يعمل بصورة سليمة",string.Format(ReplacementText.SchedulerReadyAdvice,next.NextLocal),"#FF16A34A",null);}
/// <summary>
/// Each health setter raises PropertyChanged only when its value actually changes, so repeated
/// timer reloads do not flood the view.
/// </summary>
private void SetRuntimeHealth(string title,string detail,string color,string? error){RuntimeHealthTitle=title;RuntimeHealthDetail=detail;RuntimeHealthColor=color;RuntimeErrorMessage=error;}
private void Deny(OperationalAuthorizationDecision decision) =>Status =DesktopUiFailureReporter.AuthorizationDenied(_logger,OperationalOperation.ManageScheduler,decision).DisplayText;
/// <summary>
/// Unsubscribes from every event subscribed in the constructor and stops the timer, so this view
/// model no longer receives ticks or authorization callbacks.
/// </summary>
public void Dispose(){CollectionEditor.SelectionConfirmed-=OnCollectionSaved;CollectionEditor.PropertyChanged-=OnCollectionEditorChanged;CollectionEditor.Dispose();_monitoringTimer.Stop();_monitoringTimer.Tick-=OnMonitoringTick;_authorization.Changed-=OnAuthorizationChanged;if(_worker is not null)_worker.PropertyChanged-=OnWorkerPropertyChanged;}
/// <summary>
/// Passing null as the name makes bindings treat every property as changed, which is how the
/// OnPropertyChanged(null) calls refresh the whole view.
/// </summary>
public event PropertyChangedEventHandler? PropertyChanged;private void OnPropertyChanged([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new(n));
}
