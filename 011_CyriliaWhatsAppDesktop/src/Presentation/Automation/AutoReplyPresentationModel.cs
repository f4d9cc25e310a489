/*
 * Keeps the auto-reply page in step with an AutoReplyViewModel, showing either the general runtime
 * settings or one selected service as an editable draft. Model, draft and binding-session events
 * all feed into CaptureLoaded and AcceptCompletedSaves, which reload the list when the loaded
 * version changes and move the baselines after each save. Dirty state comes from comparing
 * captured values with those baselines. Leaving dirty edits by selecting or refreshing sets
 * PendingDiscard until the user keeps or discards them. Every state change ends in Notify, which
 * re-raises all properties and command availability.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

/// <summary>
/// Attach runs from the constructor, and Dispose undoes it, so the instance can be detached and
/// attached again.
/// </summary>
public sealed class AutoReplyPresentationModel: INotifyPropertyChanged, IDisposable
{private AutoReplyServiceItem? _selected;private AutoReplyServiceItem? _pending;private AutoReplyCommandEditor? _draft;private long _loadedVersion=-1;private AutoReplyRuntimeSettings? _settingsBaseline;private ServiceDraft? _serviceBaseline;private string _days="31";private bool _refreshPending;private bool _attached;private long _settingsVersion,_serviceSavedVersion,_accessVersion,_summaryGeneration;private bool _wasBindingOpen;
/// <summary>
/// _savingService holds the values the draft had when its save began, and _draftSaving remembers
/// the previous IsSaving so that moment can be told apart from later changes.
/// </summary>
private ServiceDraft? _savingService;private bool _draftSaving;
public ObservableCollection<AutoReplyServiceItem> Services{get;}=new();
public string BindingSummary{get;private set;}="";
public AutoReplyPresentationModel(AutoReplyViewModel model){Model=model;
 SelectCommand=new RelayCommand(o=>RequestSelect(o as AutoReplyServiceItem),_=>CanInteract);
 GeneralCommand=new RelayCommand(_=>RequestSelect(null),_=>CanInteract);
 RefreshCommand=new RelayCommand(_=>RequestRefresh(),_=>CanInteract);
 RevertCommand=new RelayCommand(_=>Revert(),_=>CanInteract&&IsDirty);
 // Saving also needs valid days, so a dirty but invalid value such as "0" enables Revert but not
 // Save.
 SaveSettingsCommand=new RelayCommand(_=>SaveSettings(),_=>CanEditFields&&IsSettingsDirty&&ValidDays);
 KeepCommand=new RelayCommand(_=>{PendingDiscard=false;Notify();});
 DiscardCommand=new RelayCommand(_=>Discard(),_=>PendingDiscard&&!IsBusy);
 Binding=new ContextBindingSession(model.DeliverySettings);
 OpenBindingCommand=new AsyncRelayCommand(async()=>{var source=Selected?.Saved.DeliverySource;if(source is not null)await Binding.OpenAsync(source);},()=>CanInteract&&Selected?.Saved.DeliverySource is not null);
 RefreshBindingSummaryCommand=new AsyncRelayCommand(RefreshBindingSummaryAsync,()=>CanInteract&&IsService&&!IsSummaryLoading);
 Binding.PropertyChanged+=OnBindingChanged;Attach();}
public AutoReplyViewModel Model{get;}public ContextBindingSession Binding{get;}
public RelayCommand SelectCommand{get;}public RelayCommand GeneralCommand{get;}public RelayCommand RefreshCommand{get;}public RelayCommand RevertCommand{get;}public RelayCommand SaveSettingsCommand{get;}public RelayCommand KeepCommand{get;}public RelayCommand DiscardCommand{get;}
public AsyncRelayCommand OpenBindingCommand{get;}public AsyncRelayCommand RefreshBindingSummaryCommand{get;}
public bool IsSummaryLoading{get;private set;}
public IEnumerable<AutoReplyRecentRequest> ServiceRequests=>Model.RecentRequests.Where(r=>r.ActionCode==Selected?.Saved.ActionCode);
public AutoReplyServiceItem? Selected=>_selected;public AutoReplyCommandEditor? Draft=>_draft;
public bool IsGeneral=>Selected is null;public bool IsService=>Selected is not null;public bool IsBusy=>Model.IsBusy||(Draft?.IsSaving??false)||Binding.IsBusy;
/// <summary>
/// IsPageInteractive leaves out IsBusy, so the page stays usable while a save or binding read runs,
/// but commands stay disabled.
/// </summary>
public bool CanInteract=>Model.CanManage&&!IsBusy&&!PendingDiscard&&!Binding.IsOpen;public bool IsPageInteractive=>Model.CanManage&&!PendingDiscard&&!Binding.IsOpen;public bool CanEditFields=>CanInteract&&Model.HasLoaded;
public bool PendingDiscard{get;private set;}public bool IsDirty=>IsGeneral?IsSettingsDirty:IsServiceDirty;
public bool IsServiceDirty=>Draft is not null&&CaptureService()!=_serviceBaseline;
/// <summary>
/// An unparsable or out-of-range days value always counts as dirty, even before any comparison with
/// the baseline.
/// </summary>
public bool IsSettingsDirty=>_settingsBaseline is not null&&(!ValidDays||CaptureSettings()!=_settingsBaseline);
/// <summary>
/// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 31 " and "+31" pass,
/// while "0" and "367" fail.
/// </summary>
public bool ValidDays=>int.TryParse(DaysText,NumberStyles.Integer,CultureInfo.InvariantCulture,out var d)&&d is >=1 and<=366;
private bool _enabled;public bool Enabled{get=>_enabled;set{_enabled=value;Notify();}}
private bool _allowUnknown;public bool AllowUnknown{get=>_allowUnknown;set{_allowUnknown=value;Notify();}}
private bool _menu;public bool ReturnMenu{get=>_menu;set{_menu=value;Notify();}}
public string DaysText{get=>_days;set{_days=value;Notify();}}
public string ReplyPreview=>Draft?.TextReply??"";public string Handler=>Draft?.Item.HandlerKind.ToString(CultureInfo.InvariantCulture)??"";
/// <summary>
/// A second call returns at once. It rechecks access because the model may have changed while
/// detached: a changed AccessVersion or lost CanManage clears everything before reloading.
/// </summary>
public void Attach(){if(_attached)return;_attached=true;Binding.Attach();
 if(_draft is not null)_draft.PropertyChanged+=OnDraftChanged;
 Model.PropertyChanged+=OnModelChanged;Model.RefreshCommand.CanExecuteChanged+=OnAvailabilityChanged;
 if(_accessVersion!=Model.AccessVersion||!Model.CanManage)ClearUnavailable();
 AcceptCompletedSaves();CaptureLoaded();
 if(Selected is not null&&!IsSummaryLoading&&string.IsNullOrEmpty(BindingSummary))_=RefreshBindingSummaryAsync();
 Notify();}
/// <summary>
/// Reloading is skipped while edits are dirty so unsaved input is not overwritten. The selection is
/// restored by Id, and when that Id is gone FirstOrDefault gives null and the general view is
/// shown.
/// </summary>
private void CaptureLoaded(){if(!Model.CanManage||!Model.HasLoaded||IsDirty||_loadedVersion==Model.LoadedVersion)return;_loadedVersion=Model.LoadedVersion;
 var id=Selected?.Id;Services.Clear();
 foreach(var m in Model.Commands)Services.Add(new AutoReplyServiceItem(m));
 _settingsBaseline=new(Model.Enabled,Model.AllowUnknownNumbers,Model.UnknownCommandReturnsMenu,Model.StatementMaxDays);
 RestoreSettings();
 Select(Services.FirstOrDefault(i=>i.Id==id));}
/// <summary>
/// When edits are dirty, the target is kept in _pending and any earlier refresh request is
/// cancelled, so Discard selects instead of refreshing.
/// </summary>
private void RequestSelect(AutoReplyServiceItem? item){if(ReferenceEquals(item,Selected))return;if(IsDirty){_pending=item;_refreshPending=false;PendingDiscard=true;Notify();return;}Select(item);}
/// <summary>
/// The old draft is unhooked before the new one is created so its events stop arriving. The
/// baseline is taken from the fresh draft, which therefore starts clean.
/// </summary>
private void Select(AutoReplyServiceItem? item){if(_draft is not null)_draft.PropertyChanged-=OnDraftChanged;_savingService=null;_draftSaving=false;_selected=item;_draft=item?.Saved.CreateDraft();if(_draft is not null)_draft.PropertyChanged+=OnDraftChanged;_serviceBaseline=CaptureService();_serviceSavedVersion=_draft?.SavedVersion??0;_=RefreshBindingSummaryAsync();Notify();}
private void RequestRefresh(){if(IsDirty){_refreshPending=true;PendingDiscard=true;Notify();return;}Model.RefreshCommand.Execute(null);}
/// <summary>
/// Revert runs first so IsDirty is false before the refresh or the pending selection goes through.
/// </summary>
private void Discard(){Revert();PendingDiscard=false;if(_refreshPending)Model.RefreshCommand.Execute(null);else Select(_pending);Notify();}
private void Revert(){if(IsGeneral)RestoreSettings();else Select(Selected);Notify();}
private void RestoreSettings(){var b=_settingsBaseline;if(b is null)return;_enabled=b.Enabled;_allowUnknown=b.AllowUnknownNumbers;_menu=b.UnknownCommandReturnsMenu;_days=b.StatementMaxDays.ToString(CultureInfo.InvariantCulture);}
/// <summary>
/// Unlike ValidDays this parse uses the current culture and falls back to 0, and SaveSettings only
/// uses it after ValidDays has passed.
/// </summary>
private AutoReplyRuntimeSettings CaptureSettings()=>new(Enabled,AllowUnknown,ReturnMenu,int.TryParse(DaysText,out var d)?d:0);
private ServiceDraft? CaptureService()=>Draft is null?null:new(Draft.IsActive,Draft.TextReply,Draft.ProcessingNoticeEnabled,Draft.ProcessingNoticeText);
/// <summary>
/// The values are copied into the model and its own command saves them; the new baseline is taken
/// later, when AcceptCompletedSaves sees SettingsSavedVersion change.
/// </summary>
private void SaveSettings(){if(!ValidDays||!Model.SaveSettingsCommand.CanExecute(null))return;var next=CaptureSettings();Model.Enabled=next.Enabled;Model.AllowUnknownNumbers=next.AllowUnknownNumbers;Model.UnknownCommandReturnsMenu=next.UnknownCommandReturnsMenu;Model.StatementMaxDays=next.StatementMaxDays;Model.SaveSettingsCommand.Execute(null);}
private void OnModelChanged(object? sender,PropertyChangedEventArgs args){CaptureLoaded();AcceptCompletedSaves();Notify();}
/// <summary>
/// Once the model's saved version moves on, the saved values become the new baseline. The item
/// then takes the values sent by that save, with the draft's new row version.
/// </summary>
private void AcceptCompletedSaves(){if(Model.SettingsSavedVersion!=_settingsVersion){_settingsVersion=Model.SettingsSavedVersion;_settingsBaseline=new(Model.Enabled,Model.AllowUnknownNumbers,Model.UnknownCommandReturnsMenu,Model.StatementMaxDays);}if(Draft is not null&&Draft.SavedVersion!=_serviceSavedVersion){_serviceSavedVersion=Draft.SavedVersion;var saved=Draft.CreateDraft();if(_savingService is {} sent){saved.IsActive=sent.Active;saved.TextReply=sent.Text;saved.ProcessingNoticeEnabled=sent.Notice;saved.ProcessingNoticeText=sent.NoticeText;}Selected?.Accept(saved);_serviceBaseline=_savingService??CaptureService();}}
/// <summary>
/// A snapshot is taken only when IsSaving turns from false to true, so edits made during the save
/// are not counted as saved and remain dirty afterwards.
/// </summary>
private void OnDraftChanged(object? sender,PropertyChangedEventArgs args){if(Draft is not null&&Draft.IsSaving&&!_draftSaving)_savingService=CaptureService();_draftSaving=Draft?.IsSaving??false;AcceptCompletedSaves();Notify();}
/// <summary>
/// The summary is reloaded only when the binding session goes from open to closed.
/// </summary>
private void OnBindingChanged(object? sender,PropertyChangedEventArgs args){bool closed=_wasBindingOpen&&!Binding.IsOpen;_wasBindingOpen=Binding.IsOpen;if(closed)_=RefreshBindingSummaryAsync();Notify();}
/// <summary>
/// Each call takes a new generation, and a result whose generation is no longer current is dropped.
/// For example, if call 1 is still awaiting when a selection starts call 2, call 1 returns without
/// writing and leaves IsSummaryLoading as call 2 set it.
/// </summary>
private async Task RefreshBindingSummaryAsync(){var generation=++_summaryGeneration;BindingSummary="";IsSummaryLoading=false;if(!Model.CanManage||Selected is null)Notify();else
{var source=Selected.Saved.DeliverySource;var model=Model.DeliverySettings;if(source is null||model is null){BindingSummary=ReplacementText.BindingNotApplicable;Notify();}else
{IsSummaryLoading=true;Notify();try{var binding=await model.ReadEffectiveBindingAsync(source);if(generation!=_summaryGeneration||!Model.CanManage)return;var inherited=binding?.Producer==source.Key?ReplacementText.ReplyBindingOwn:ReplacementText.BindingInherited;BindingSummary=binding is null?ReplacementText.BindingUnconfigured:inherited+" · "+(binding.Binding.Method==DocumentDeliveryMethod.LocalGeneration?ReplacementText.BindingLocal:
 (binding.Binding.Template?.Name??ReplacementText.BindingUnconfigured)+" · v"+binding.Binding.Revision?.RevisionNumber+" · "+binding.Binding.Output);}catch(Exception){if(generation==_summaryGeneration&&Model.CanManage)BindingSummary=ReplacementText.BindingSummaryFailed;}finally{if(generation==_summaryGeneration){IsSummaryLoading=false;Notify();}}}}}
/// <summary>
/// When access is lost, the data is cleared; either way command availability is re-raised.
/// </summary>
private void OnAvailabilityChanged(object? sender,EventArgs args){if(!Model.CanManage)ClearUnavailable();Notify();}
/// <summary>
/// _loadedVersion is set to -1 so the next CaptureLoaded reloads, and _settingsVersion is synced so
/// an earlier save is not later taken as a new baseline.
/// </summary>
private void ClearUnavailable(){_accessVersion=Model.AccessVersion;_loadedVersion=-1;_settingsVersion=Model.SettingsSavedVersion;Services.Clear();Select(null);_settingsBaseline=null;_enabled=_allowUnknown=_menu=false;_days="";Binding.Reset();PendingDiscard=false;_pending=null;_refreshPending=false;}
/// <summary>
/// A null property name tells bindings that every property may have changed.
/// </summary>
private void Notify(){PropertyChanged?.Invoke(this,new(null));foreach(var c in new RelayCommand[]{SelectCommand,GeneralCommand,RefreshCommand,RevertCommand,SaveSettingsCommand,KeepCommand,DiscardCommand})c.RaiseCanExecuteChanged();OpenBindingCommand.RaiseCanExecuteChanged();RefreshBindingSummaryCommand?.RaiseCanExecuteChanged();}
/// <summary>
/// Raising the generation makes any summary read still in flight discard its result.
/// </summary>
public void Dispose(){if(!_attached)return;_attached=false;Model.PropertyChanged-=OnModelChanged;Model.RefreshCommand.CanExecuteChanged-=OnAvailabilityChanged;if(_draft is not null)_draft.PropertyChanged-=OnDraftChanged;Binding.Dispose();_summaryGeneration++;IsSummaryLoading=false;BindingSummary="";}
/// <summary>
/// Value equality of this record is what IsServiceDirty compares against the baseline.
/// </summary>
private sealed record ServiceDraft(bool Active,string Text,bool Notice,string NoticeText);
public event PropertyChangedEventHandler? PropertyChanged;}

/// <summary>
/// Accept stores a new draft created from the given editor and announces that every property
/// changed.
/// </summary>
public sealed class AutoReplyServiceItem(AutoReplyCommandEditor editor):INotifyPropertyChanged{
public AutoReplyCommandEditor Saved{get;private set;}=editor;public long Id=>Saved.Item.AutoReplyCommandId;public string Name=>Saved.ServiceName;public string State=>Saved.StateLabel;public string Aliases=>Saved.AliasSummary;
public void Accept(AutoReplyCommandEditor editor){Saved=editor.CreateDraft();PropertyChanged?.Invoke(this,new(null));}
public event PropertyChangedEventHandler? PropertyChanged;}
