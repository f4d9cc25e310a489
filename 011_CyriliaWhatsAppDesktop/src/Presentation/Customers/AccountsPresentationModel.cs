/*
 * Runs an account page on top of AccountsViewModel that switches between a search list and a
 * single-account profile, holding an editable draft and a settings sub-model. Every navigating
 * command goes through RequestAsync, which either runs its action at once or, when the draft or
 * settings hold unsaved edits, parks it in _pending until Keep or Discard is chosen. Model change
 * events are checked against saved snapshots of the access and conflict versions, so the page can
 * close the profile or flag a conflict. State changes end in Notify, which republishes all
 * properties and requeries every command so the computed flags stay current.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;
public sealed class AccountsPresentationModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// _identity holds the loaded details only while their account id matches the draft's, and
    /// SetDraft keeps the two in step.
    /// </summary>
    EditableNotificationAccountViewModel _draft; AccountDetailsViewModel _identity;
    /// <summary>
    /// _pending is the action waiting on the discard prompt, and _opening covers OpenCoreAsync. The
    /// two versions are the last AccessVersion and AccountConflictVersion seen from the model.
    /// </summary>
    Func<Task> _pending; bool _attached, _opening; long _accessVersion, _conflictVersion;
    AccountRowViewModel _listSelection;
    /// <summary>
    /// True when the pending action came from a settings row reload, which Discard runs without
    /// cancelling the draft or the settings edits.
    /// </summary>
    bool _reloadOnly;
	/// <summary>
	/// Each direct open takes a new generation so that late results from an earlier open are
	/// ignored. The id is kept for RetryOpenCommand.
	/// </summary>
	int _directGeneration;long?_directAccountId;
    public bool IsDirectOpening{get;private set;}
    public string OpenError{get;private set;}
    public bool HasOpenError=>!string.IsNullOrWhiteSpace(OpenError);
    public AccountsPresentationModel(AccountsViewModel model)
    {
        Model=model;
        // Settings sees an account id only while a profile is open, and it may edit only while no
        // discard prompt is showing.
        Settings=new(model,()=>IsProfileOpen?Draft?.NotificationAccountId:null,()=>IsProfileOpen&&!PendingDiscard);
        // Retry reuses the last direct id and is enabled only after a direct open with a positive
        // id has left an error.
        RetryOpenCommand=new(()=>OpenByIdAsync(_directAccountId!.Value),()=>CanNavigate&&HasOpenError&&_directAccountId is>0);
        OpenCommand=new(async()=>{if(ListSelection is{} r)await OpenAsync(r);},()=>CanNavigate&&ListSelection!=null);
        BackCommand=new(_=>RequestAsync(()=>{Close();return Task.CompletedTask;}),_=>CanNavigate);
        SearchCommand=new(_=>RequestAsync(SearchAsync),_=>CanNavigate);
        RefreshCommand=new(_=>RequestAsync(SearchAsync),_=>CanNavigate);
        FilterCommand=new(_=>RequestAsync(()=>{Close();Model.ShowDeleted=!Model.ShowDeleted;Notify();return Task.CompletedTask;}),_=>CanNavigate);
        ReloadCommand=new(_=>RequestAsync(ReloadAsync),_=>CanNavigate&&IsProfileOpen);
        SaveCommand=new(_=>Draft?.SaveCommand.Execute(null),_=>CanEditFields&&(Draft?.IsDirty??false)&&!HasConflict);
        // A conflict is only flagged while the draft is dirty, so reverting one goes through
        // RequestAsync and raises the discard prompt. Discarding then cancels the draft and
        // reloads the details.
        RevertCommand=new(_=>{if(HasConflict)RequestAsync(ReloadAsync);else Draft?.CancelCommand.Execute(null);},_=>CanNavigate&&(Draft?.IsDirty??false));
        KeepCommand=new(_=>{_pending=null;_reloadOnly=false;Notify();});
        // The pending action is taken and cleared before it runs, so PendingDiscard is already
        // false. Edits are cancelled first, which lets the action's BindDetails replace the draft.
        DiscardCommand=new(async()=>{var p=_pending;_pending=null;if(!_reloadOnly){Draft?.CancelCommand.Execute(null);Settings.DiscardAll();HasConflict=false;}_reloadOnly=false;Notify();if(p!=null)await p();},()=>PendingDiscard&&!IsBusy);
        LegacyCommand=new(_=>RequestAsync(()=>{LegacyRequested?.Invoke(this,EventArgs.Empty);BindDetails();return Task.CompletedTask;}),_=>CanNavigate&&Draft!=null&&!HasConflict);
        ImportCommand=new(_=>RequestAsync(()=>{Close();Model.ImportAccountCommand.Execute(null);return Task.CompletedTask;}),_=>CanNavigate&&Model.ImportAccountCommand.CanExecute(null));
        LifecycleCommand=new(_=>RequestAsync(async()=>{await Model.OpenLifecycleAsync();BindDetails();}),_=>CanNavigate&&Model.LifecycleCommand.CanExecute(null));
        DeleteCommand=new(_=>RequestAsync(async()=>{await Model.DeleteSelectedAccountAsync();if(Model.SelectedAccount==null)Close();BindDetails();}),_=>CanNavigate&&Model.DeleteAccountCommand.CanExecute(null));
        Settings.PropertyChanged+=OnDraftChanged;
        // A row reload skips RequestAsync and always prompts. It is marked reload-only, so
        // DiscardHint picks the reload text.
        Settings.ReloadRequested+=row=>{_reloadOnly=true;_pending=()=>Model.ReloadRowAsync(row);Notify();};
        Settings.LifecycleRequested+=()=>LifecycleCommand.Execute(null);
        Attach();
    }
    public AccountsViewModel Model{get;}
    public AccountSettingsPresentationModel Settings{get;}
    public AccountDetailsViewModel Identity=>_identity;
	public int EnabledPhoneCount=>Model.Details?.EnabledPhoneCount??0;
	public int EnabledOperationCount=>Model.Details?.EnabledOperationCount??0;
	public int EnabledGroupCount=>Model.Details?.EnabledGroupCount??0;
    public EditableNotificationAccountViewModel Draft=>_draft;
    public AccountRowViewModel ListSelection{get=>_listSelection;set{_listSelection=value;Notify();}}
    public bool IsProfileOpen{get;private set;} public bool IsList=>!IsProfileOpen;
    public bool HasConflict{get;private set;} public bool PendingDiscard=>_pending!=null;
    /// <summary>
    /// Any one of these busy sources blocks CanNavigate and with it every navigating command.
    /// </summary>
    public bool IsBusy=>_opening||IsDirectOpening||Model.IsLoading||Model.IsEditorBusy||(Draft?.IsSaving??false)||Settings.IsBusy;
    public bool IsPageInteractive=>Model.CanView&&!PendingDiscard&&!Settings.IsModalOpen;
    public bool CanNavigate=>Model.CanView&&!IsBusy&&!PendingDiscard&&!Settings.IsModalOpen;
    public string DiscardHint=>_reloadOnly?ReplacementText.C2ReloadHint:ReplacementText.TaskDiscardHint;
    public bool CanEditFields=>CanNavigate&&Model.CanManage&&Draft!=null&&!HasConflict;
    public bool AreFieldsReadOnly=>!CanEditFields;
    /// <summary>
    /// When the source needs review, the toggle stays available only while the draft is enabled, so
    /// activation can be switched off but not on. A missing Identity counts as no review needed.
    /// </summary>
    public bool CanToggleActivation=>CanEditFields&&(Identity?.SourceReviewRequired!=true||(Draft?.IsEnabled??false));
    public bool IsReadOnly=>Model.CanView&&!Model.CanManage;
	public RelayCommand BackCommand{get;}
    public RelayCommand SearchCommand{get;} public RelayCommand RefreshCommand{get;}
    public RelayCommand FilterCommand{get;} public RelayCommand ReloadCommand{get;}
    public RelayCommand SaveCommand{get;} public RelayCommand RevertCommand{get;}
    public RelayCommand KeepCommand{get;} public AsyncRelayCommand DiscardCommand{get;}
    public AsyncRelayCommand OpenCommand{get;} public AsyncRelayCommand RetryOpenCommand{get;}
    public RelayCommand LegacyCommand{get;} public RelayCommand ImportCommand{get;}
    public RelayCommand LifecycleCommand{get;} public RelayCommand DeleteCommand{get;}
    public event EventHandler LegacyRequested; public event PropertyChangedEventHandler PropertyChanged;
    public Task OpenByIdAsync(long accountId){if(accountId<=0||!CanNavigate)return Task.CompletedTask;return RequestAsync(()=>OpenByIdCoreAsync(accountId));}
    /// <summary>
    /// Example: opening id 5 (generation 1) and then id 7 (generation 2) makes the id-5 read return
    /// silently, and its finally leaves IsDirectOpening to the id-7 open. Results are also dropped
    /// after Dispose, after losing view rights, or when AccessVersion moved during the read. A null
    /// row sets the missing text, and a thrown error sets the failure text.
    /// </summary>
    async Task OpenByIdCoreAsync(long accountId){int generation=++_directGeneration;long access=Model.AccessVersion;_directAccountId=accountId;OpenError=null;IsDirectOpening=true;Notify();try{var row=await Model.ReadAccountRowAsync(accountId);if(!_attached||generation!=_directGeneration||!Model.CanView||access!=Model.AccessVersion)return;if(row==null){OpenError=ReplacementText.GR08AccountMissing;return;}await OpenCoreAsync(row);}catch(Exception){if(_attached&&generation==_directGeneration&&Model.CanView&&access==Model.AccessVersion)OpenError=ReplacementText.GR08AccountReadFailed;}finally{if(generation==_directGeneration){IsDirectOpening=false;Notify();}}}
    public Task OpenAsync(AccountRowViewModel row){if(!CanNavigate)return Task.CompletedTask;return RequestAsync(()=>OpenCoreAsync(row));}
    /// <summary>
    /// Unsaved edits in the draft or in settings defer the action instead of running it. A new
    /// request replaces any earlier pending one and clears the reload-only mark.
    /// </summary>
    Task RequestAsync(Func<Task> action){if(!CanNavigate)return Task.CompletedTask;if((Draft?.IsDirty??false)||Settings.HasUnsavedChanges){_reloadOnly=false;_pending=action;Notify();return Task.CompletedTask;}return action();}
    async Task OpenCoreAsync(AccountRowViewModel row)
    {
		OpenError=null;
        _opening=true; long access=Model.AccessVersion; Notify();
        try{
            // A deleted row goes to the lifecycle flow instead of opening a profile.
            if(row.IsDeleted){Model.SelectedAccount=row;await Model.OpenLifecycleAsync();return;}
            // Clearing the draft before selecting keeps the previous account's fields from
            // showing. Details bind only if selection succeeded and access did not change in the
            // meantime.
            IsProfileOpen=true;SetDraft(null);HasConflict=false;
            if(await Model.SelectForEditingAsync(row)&&Model.CanView&&access==Model.AccessVersion)BindDetails();
        }finally{_opening=false;Notify();}
    }
    async Task SearchAsync(){Close();await Model.LoadFirstPageAsync();Notify();}
    /// <summary>
    /// The draft is dropped first because BindDetails refuses to replace a dirty or conflicting
    /// draft.
    /// </summary>
    async Task ReloadAsync(){SetDraft(null);HasConflict=false;await Model.ReloadDetailsAsync();BindDetails();Notify();}
    void Close(){OpenError=null;IsProfileOpen=false;HasConflict=false;SetDraft(null);Model.SelectedAccount=null;Notify();}
    /// <summary>
    /// A dirty or conflicting draft is left in place, so user edits survive model refreshes.
    /// </summary>
    void BindDetails(){if(Model.CanView&&IsProfileOpen&&Draft?.IsDirty!=true&&!HasConflict)SetDraft(Model.Details?.Account);Notify();}
    void SetDraft(EditableNotificationAccountViewModel value)
    {
        if(_draft!=null)_draft.PropertyChanged-=OnDraftChanged;
        // Identity becomes the current details only when their account id equals the new draft's
        // id; otherwise it is null.
        _draft=value;_identity=Model.Details?.NotificationAccountId==value?.NotificationAccountId?Model.Details:null;
        Settings.RefreshContext();
        // Handlers are added only while attached, so a draft set after Dispose raises nothing
        // here.
        if(_attached&&_draft!=null)_draft.PropertyChanged+=OnDraftChanged;
    }
    /// <summary>
    /// Repeated calls return early. The method re-subscribes the current draft, reconciles any
    /// versions that moved while detached, and then binds the details.
    /// </summary>
    public void Attach(){if(_attached)return;_attached=true;Settings.Attach();Model.PropertyChanged+=OnModelChanged;Model.ImportAccountCommand.CanExecuteChanged+=OnAvailabilityChanged;Model.DeleteAccountCommand.CanExecuteChanged+=OnAvailabilityChanged;Model.LifecycleCommand.CanExecuteChanged+=OnAvailabilityChanged;if(_draft!=null)_draft.PropertyChanged+=OnDraftChanged;ReconcileAccess();BindDetails();}
    /// <summary>
    /// Example: an AccessVersion change from 3 to 4 counts as advanced, so the profile closes and
    /// any pending action is dropped even if there are unsaved edits. A moved conflict version on
    /// its own flags a conflict only when the draft is dirty, because a clean draft can simply
    /// rebind.
    /// </summary>
    void ReconcileAccess(){bool advanced=_accessVersion!=Model.AccessVersion||!Model.CanView;_accessVersion=Model.AccessVersion;if(!advanced&&_conflictVersion!=Model.AccountConflictVersion)HasConflict=Draft?.IsDirty??false;_conflictVersion=Model.AccountConflictVersion;if(advanced){_pending=null;ListSelection=null;Close();}}
    /// <summary>
    /// After ReconcileAccess the conflict snapshot already matches, so the second check skips. A
    /// Details change rebinds the draft and refreshes the settings context.
    /// </summary>
    void OnModelChanged(object sender,PropertyChangedEventArgs args){if(_accessVersion!=Model.AccessVersion||!Model.CanView)ReconcileAccess();if(_conflictVersion!=Model.AccountConflictVersion){_conflictVersion=Model.AccountConflictVersion;HasConflict=Draft?.IsDirty??false;}if(args.PropertyName==nameof(Model.Details)){BindDetails();Settings.RefreshContext();}Notify();}
    void OnDraftChanged(object sender,PropertyChangedEventArgs args)=>Notify();
    void OnAvailabilityChanged(object sender,EventArgs args)=>Notify();
    void Notify()
    {
        // A null property name tells WPF bindings that every property may have changed, which
        // covers the many computed flags.
        PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));
        OpenCommand.RaiseCanExecuteChanged();BackCommand.RaiseCanExecuteChanged();SearchCommand.RaiseCanExecuteChanged();RefreshCommand.RaiseCanExecuteChanged();
        FilterCommand.RaiseCanExecuteChanged();ReloadCommand.RaiseCanExecuteChanged();SaveCommand.RaiseCanExecuteChanged();RevertCommand.RaiseCanExecuteChanged();
        DiscardCommand.RaiseCanExecuteChanged();LegacyCommand.RaiseCanExecuteChanged();ImportCommand.RaiseCanExecuteChanged();LifecycleCommand.RaiseCanExecuteChanged();DeleteCommand.RaiseCanExecuteChanged();RetryOpenCommand.RaiseCanExecuteChanged();Settings.RefreshAvailability();
    }
    /// <summary>
    /// Bumping the generation makes any in-flight direct open ignore its result and leave
    /// IsDirectOpening alone.
    /// </summary>
    public void Dispose(){if(!_attached)return;_attached=false;_directGeneration++;IsDirectOpening=false;OpenError=null;Settings.Dispose();Model.PropertyChanged-=OnModelChanged;Model.ImportAccountCommand.CanExecuteChanged-=OnAvailabilityChanged;Model.DeleteAccountCommand.CanExecuteChanged-=OnAvailabilityChanged;Model.LifecycleCommand.CanExecuteChanged-=OnAvailabilityChanged;if(_draft!=null)_draft.PropertyChanged-=OnDraftChanged;}
}
public sealed class LifecycleChoice(object value,string title,string description):INotifyPropertyChanged{
    public object Value{get;}=value; public string Title{get;}=title;
    public string Description{get;}=description; public bool IsEnabled{get;private set;}=true;
    /// <summary>
    /// The change event is raised only when the value actually flips.
    /// </summary>
    public void SetEnabled(bool enabled){if(IsEnabled==enabled)return;IsEnabled=enabled;PropertyChanged?.Invoke(this,new(nameof(IsEnabled)));}
    public event PropertyChangedEventHandler PropertyChanged;}
public sealed record LifecycleMetric(string Label,int Count);
/// <summary>
/// Before and After are compared by string value, so null against an empty string counts as a
/// change.
/// </summary>
public sealed record LifecycleFieldChange(string Label,string Before,string After)
{public bool IsChanged=>Before!=After;}
