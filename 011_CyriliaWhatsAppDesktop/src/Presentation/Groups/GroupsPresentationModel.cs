/*
 * Adapts a GroupsViewModel for a groups page. It turns the model's provider and unlinked groups
 * into list rows, filters them by auto-reply policy, and gates every command on the page's view,
 * busy and modal state. Navigation-like actions pass through Request: while drafts are dirty, the
 * action is parked until the user keeps or discards. Template binding is opened asynchronously
 * under a generation counter, so stale loads are dropped. Attach subscribes to the model, its
 * collections, the binding session and the account links, and Dispose undoes this; every state
 * change ends in Notify.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.Presentation.Automation;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Provider.Abstractions;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;
/// <summary>
/// _pending is the action deferred by Request while drafts are dirty. _generation invalidates
/// in-flight binding loads. _bindingLinkId remembers which account link opened the binding, so its
/// sources can be refreshed when the binding closes. _wasBindingOpen lets BindingChanged detect the
/// open-to-closed transition.
/// </summary>
public sealed class GroupsPresentationModel:System.ComponentModel.INotifyPropertyChanged,System.IDisposable
{Action? _pending;GroupRowEditor? _watchedGroup;readonly List<GroupMemberEditor> _watchedMembers=[];bool _attached;bool _openingBinding;int _generation;string _policyFilter="all";TemplateProducerOption? _bindingSource;long? _bindingLinkId;bool _wasBindingOpen;
public event Action<DailyEntryRulesContext>? RulesRequested;
public event Action<long>? AccountRequested;
public event PropertyChangedEventHandler? PropertyChanged;
bool _rulesOpen;
public ObservableCollection<GroupListItem>Rows{get;}=new();
public ObservableCollection<GroupListItem>Unlinked{get;}=new();
public ObservableCollection<TemplateProducerOption>BindingSources{get;}=new();
/// <summary>
/// The keys are matched in RebuildRows. "all" keeps every row, "none" keeps only groups with no
/// local configuration, and any other key must equal the text of the local AutoReplyPolicy.
/// </summary>
public IReadOnlyList<ProviderGroupFilterOption>PolicyFilters{get;}=[new("all",ReplacementText.G1PolicyAny),new("0",ReplacementText.G1PolicyOff),new("1",ReplacementText.G1PolicyAll),new("2",ReplacementText.G1PolicySelected),new("none",ReplacementText.G1NotConfigured)];
public GroupsPresentationModel(GroupsViewModel model){Model=model;Binding=new(model.DeliverySettings);
// The account-link delegates are evaluated on each call, so they always reflect this page's
// current state rather than the state at construction.
if(AccountLinks is{}links)
{links.InteractionAllowed=()=>CanUsePage&&!Model.IsWorking;
links.RefreshGroupMetadataAsync=Model.RefreshLinkedAccountCountAsync;
links.DailyRulesAllowed=()=>Model.CanUseDailyRules&&Model.DailyEntryRules is not null;
links.TemplatesAllowed=()=>Model.CanView&&Model.DeliverySettings is not null;
}OpenCommand=new(r=>Request(()=>{if(r is GroupListItem g)SelectCore(g);IsProfile=true;EnsureLinkRead();}),
r=>CanBrowse&&(r is GroupListItem g?OwnsRow(g):HasSelection));
BackCommand=new(_=>Request(()=>IsProfile=false),_=>CanBrowse);
RefreshCommand=new(_=>Request(()=>Model.RefreshCommand.Execute(null)),_=>CanBrowse&&Model.RefreshCommand.CanExecute(null));
// Saving does not go through Request, because it persists the drafts rather than leaving them.
SaveCommand=new(_=>Model.SaveGroupCommand.Execute(null),_=>CanEdit&&(Model.SelectedGroup?.IsDirty??false));
RevertCommand=new(_=>Request(RevertDrafts),_=>CanEdit&&IsDirty);
SyncCommand=new(_=>Request(()=>Model.SyncSelectedGroupCommand.Execute(null)),_=>CanBrowse&&Model.SyncSelectedGroupCommand.CanExecute(null));
KeepCommand=new(_=>{_pending=null;Notify();});
// Drafts are reverted before the parked action runs, so that action executes against a clean
// state.
DiscardCommand=new(_=>{var action=_pending;_pending=null;RevertDrafts();action?.Invoke();Notify();},_=>PendingDiscard&&!Model.IsWorking);
// The Contains check rejects editors from a member list that has since been replaced.
SaveMemberCommand=new(row=>((GroupMemberEditor)row).SaveCommand.Execute(null),row=>CanEdit&&row is GroupMemberEditor m&&Model.Members.Contains(m)&&m.IsDirty);
RevertMemberCommand=new(row=>((GroupMemberEditor)row).Revert(),row=>CanEdit&&row is GroupMemberEditor m&&Model.Members.Contains(m)&&m.IsDirty);
DeleteMemberCommand=new(row=>{Model.SelectedMember=(GroupMemberEditor)row;Model.DeleteMemberCommand.Execute(null);},row=>CanEdit&&row is GroupMemberEditor m&&Model.Members.Contains(m));
AddMemberCommand=new(_=>Model.AddMemberCommand.Execute(null),_=>CanEditLocal&&!string.IsNullOrWhiteSpace(Model.NewNormalizedPhone));
// The participant's phone fills both the original and normalized fields, which also makes the page
// dirty.
UseParticipantCommand=new(row=>{var p=(ProviderGroupParticipantRow)row;Model.NewOriginalPhone=p.PhoneNumber;Model.NewNormalizedPhone=p.PhoneNumber;},row=>CanEditLocal&&row is ProviderGroupParticipantRow p&&Model.ProviderParticipants.Contains(p));
// IsLoadingLinks is cleared in finally, so a failed load still re-enables the command.
LoadLinksCommand=new(async()=>{IsLoadingLinks=true;Notify();try{await model.LoadDailyEntryLinksAsync();}finally{IsLoadingLinks=false;Notify();}},()=>CanEdit&&!IsLoadingLinks&&Model.CanUseDailyRules&&Model.SelectedGroup is not null);
RulesCommand=new(row=>RulesRequested?.Invoke((DailyEntryRulesContext)row!),row=>CanEdit&&Model.CanUseDailyRules&&Model.DailyEntryRules is not null&&OwnsContext(row as DailyEntryRulesContext));
OpenBindingCommand=new(OpenBindingAsync,()=>CanEdit&&Model.SelectedGroup is not null&&Model.DeliverySettings is not null);
Attach();}
Task OpenBindingAsync()=>OpenBindingAsync(null);
/// <summary>
/// A context is owned if it has a positive link id and either belongs to the daily-entry links
/// loaded for the selected group, or is the rules context of a viewable account-link row that the
/// links model owns.
/// </summary>
public bool OwnsContext(DailyEntryRulesContext? context)=>context?.GroupLinkId is {}id&&id>0
 &&(Model.LoadedDailyEntryGroupId==Model.SelectedGroup?.WhatsAppGroupId&&Model.DailyEntryLinks.Contains(context)
 ||AccountLinks is{}links&&links.CanView&&links.Rows.Any(row=>ReferenceEquals(row.RulesContext,context)&&links.Owns(row)));
void OpenLinkRules(DailyEntryRulesContext context){if(CanEdit&&Model.CanUseDailyRules&&OwnsContext(context))RulesRequested?.Invoke(context);}
void OpenLinkedAccount(GroupAccountLinkRow row)=>Request(()=>{if(AccountLinks is{}links&&links.CanView&&links.Owns(row))AccountRequested?.Invoke(row.Item.NotificationAccountId);});
async void OpenLinkTemplates(GroupAccountLinkRow row)
{if(CanEdit&&AccountLinks?.Owns(row)==true)await OpenBindingAsync(row);}
async void OpenInlineSource(GroupTemplateSourceItem item)
{if(CanEdit&&AccountLinks is{}links&&links.OwnsSource(item)){var row=links.Rows.Single(row=>row.Sources.Contains(item));await OpenBindingAsync(row,item.Value.Source);}}
async Task OpenBindingAsync(GroupAccountLinkRow? row,TemplateProducerOption? preferred=null)
{var generation=++_generation;var groupId=Model.SelectedGroup!.WhatsAppGroupId;
var load=row is null?Model.DeliverySettings!.FindGroupSourcesAsync(groupId):AccountLinks!.ResolveSourcesAsync(row);
_openingBinding=true;_bindingLinkId=null;BindingError=null;Notify();
try{var items=await load;
// The selected group is also re-checked, because the user may have switched groups during the
// load.
if(generation!=_generation||!Model.CanView||Model.SelectedGroup?.WhatsAppGroupId!=groupId)return;
BindingSources.Clear();foreach(var item in items)BindingSources.Add(item);
if(items.Count==0)BindingError=ReplacementText.G1NoTemplates;
else
{_bindingSource=preferred is null?items[0]:items.FirstOrDefault(source=>source.Key==preferred.Key&&source.DocumentType==preferred.DocumentType);
if(_bindingSource is null)
{BindingError=ReplacementText.GR08SourceChanged;return;}
// This is null for group-level opens, so only link-initiated bindings trigger a source refresh on
// close.
_bindingLinkId=row?.Editor.AccountGroupLinkId;
await Binding.OpenAsync(_bindingSource);}}
catch{if(generation==_generation&&Model.CanView)BindingError=ReplacementText.GR07ReadFailed;}
finally{if(generation==_generation){_openingBinding=false;Notify();}}}
void RebuildRows()
{foreach(var item in Rows.Concat(Unlinked))item.Dispose();Rows.Clear();Unlinked.Clear();
foreach(var row in Model.FilteredProviderGroups)
{var local=row.LocalConfiguration;if(_policyFilter is not "all" and not "none"&&(local is null||local.AutoReplyPolicy.ToString()!=_policyFilter))continue;
if(_policyFilter=="none"&&local is not null)continue;Rows.Add(new(row,false));}
foreach(var local in Model.UnlinkedGroups)Unlinked.Add(new(ProviderGroupRow.FromCache(local),true));Notify();}
void CollectionsChanged(object? sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs args)=>RebuildRows();
void WatchDrafts()
{if(!ReferenceEquals(_watchedGroup,Model.SelectedGroup))
{if(_watchedGroup is not null)_watchedGroup.PropertyChanged-=Changed;
_watchedGroup=Model.SelectedGroup;if(_watchedGroup is not null)_watchedGroup.PropertyChanged+=Changed;}
foreach(var member in _watchedMembers)member.PropertyChanged-=Changed;
_watchedMembers.Clear();
foreach(var member in Model.Members){member.PropertyChanged+=Changed;_watchedMembers.Add(member);}}
void MembersChanged(object? sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs args){WatchDrafts();Notify();}
void Changed(object? sender,PropertyChangedEventArgs args)
{if(ReferenceEquals(sender,Model))AccountLinks?.SetGroup(Model.SelectedGroup);
// A policy edit can move the group in or out of the current policy filter.
if(sender is GroupRowEditor&&args.PropertyName==nameof(GroupRowEditor.AutoReplyPolicy))RebuildRows();
// Losing view rights cancels any in-flight binding via the generation, drops the parked action and
// resets the binding session.
if(!Model.CanView){_generation++;_openingBinding=false;_pending=null;Binding.Reset();}
WatchDrafts();Notify();EnsureLinkRead();}
/// <summary>
/// Links load automatically only in profile view and only when they are unloaded and error-free, so
/// an error stops automatic retries.
/// </summary>
void EnsureLinkRead(){if(IsProfile&&AccountLinks is{CanInteract:true,IsLoaded:false,Error:null}links)links.LoadAsync();}
void LinksChanged(object? sender,PropertyChangedEventArgs args)=>Notify();
void BindingChanged(object? sender,PropertyChangedEventArgs args)
{var closed=_wasBindingOpen&&!Binding.IsOpen;_wasBindingOpen=Binding.IsOpen;
if(closed&&_attached&&_bindingLinkId is{}linkId&&AccountLinks is{}links)
{_bindingLinkId=null;
// If the link row that opened the binding still exists, its sources are refreshed to reflect what
// was edited.
if(links.Rows.FirstOrDefault(row=>row.Editor.AccountGroupLinkId==linkId) is {}row)
links.RefreshSourcesAsync(row);}
Notify();}
public void Attach()
{if(_attached)return;_attached=true;Model.ResumePresentation();Binding.Attach();
Model.PropertyChanged+=Changed;
Model.FilteredProviderGroups.CollectionChanged+=CollectionsChanged;
Model.UnlinkedGroups.CollectionChanged+=CollectionsChanged;
Model.Members.CollectionChanged+=MembersChanged;
Binding.PropertyChanged+=BindingChanged;
if(AccountLinks is{}links)
{links.Attach();links.SetGroup(Model.SelectedGroup);links.PropertyChanged+=LinksChanged;links.RulesRequested+=OpenLinkRules;links.TemplatesRequested+=OpenLinkTemplates;links.AccountRequested+=OpenLinkedAccount;links.SourceRequested+=OpenInlineSource;}
// Request only notifies when browsing is blocked. When drafts are dirty it stores the action,
// replacing any earlier one, for DiscardCommand.
WatchDrafts();RebuildRows();}void Request(Action action){if(!CanBrowse){Notify();return;}if(IsDirty)_pending=action;else action();Notify();}
bool OwnsRow(GroupListItem item)=>Rows.Contains(item)||Unlinked.Contains(item);
void SelectCore(GroupListItem item){BindingError=null;if(item.IsUnlinked)Model.SelectedUnlinkedGroup=item.Local;else Model.SelectedProviderGroup=item.Provider;}
void RevertDrafts(){Model.SelectedGroup?.Revert();foreach(var member in Model.Members)member.Revert();Model.NewOriginalPhone=Model.NewNormalizedPhone=string.Empty;AccountLinks?.RevertDrafts();} 
/// <summary>
/// A null property name tells bindings that every property may have changed. Each command's
/// CanExecute is then re-queried.
/// </summary>
void Notify(){PropertyChanged?.Invoke(this,new(null));foreach(var command in new RelayCommand?[]{OpenCommand,BackCommand,RefreshCommand,SaveCommand,RevertCommand,SyncCommand,KeepCommand,DiscardCommand,AddMemberCommand,SaveMemberCommand,RevertMemberCommand,DeleteMemberCommand,UseParticipantCommand,RulesCommand})command?.RaiseCanExecuteChanged();LoadLinksCommand?.RaiseCanExecuteChanged();OpenBindingCommand?.RaiseCanExecuteChanged();AccountLinks?.RefreshCommands();}
/// <summary>
/// Bumping _generation makes any pending OpenBindingAsync ignore its result after disposal.
/// </summary>
public void Dispose(){if(!_attached)return;_attached=false;_bindingLinkId=null;_wasBindingOpen=false;_generation++;_openingBinding=false;Model.SuspendPresentation();Model.PropertyChanged-=Changed;Model.FilteredProviderGroups.CollectionChanged-=CollectionsChanged;Model.UnlinkedGroups.CollectionChanged-=CollectionsChanged;Model.Members.CollectionChanged-=MembersChanged;Binding.PropertyChanged-=BindingChanged;Binding.Dispose();if(AccountLinks is{}links){links.PropertyChanged-=LinksChanged;links.RulesRequested-=OpenLinkRules;links.TemplatesRequested-=OpenLinkTemplates;links.AccountRequested-=OpenLinkedAccount;links.SourceRequested-=OpenInlineSource;links.Dispose();}if(_watchedGroup is not null){_watchedGroup.PropertyChanged-=Changed;_watchedGroup=null;}foreach(var member in _watchedMembers)member.PropertyChanged-=Changed;_watchedMembers.Clear();foreach(var item in Rows.Concat(Unlinked))item.Dispose();Rows.Clear();Unlinked.Clear();}
public GroupsViewModel Model{get;}
public GroupAccountLinksModel? AccountLinks=>Model.AccountLinks;
public bool HasAccountLinks=>AccountLinks is not null;
public ContextBindingSession Binding{get;}
/// <summary>
/// Because these setters route through Request, a filter or search change is deferred while drafts
/// are dirty.
/// </summary>
public string PolicyFilter{get=>_policyFilter;set=>Request(()=>{_policyFilter=value;RebuildRows();});} 
public string Search{get=>Model.ProviderGroupSearchText;set=>Request(()=>Model.ProviderGroupSearchText=value);} 
public string Filter{get=>Model.ProviderGroupFilter;set=>Request(()=>Model.ProviderGroupFilter=value);} 
/// <summary>
/// The equality check prevents a binding echo of the current session from parking a needless
/// pending action.
/// </summary>
public ProviderWhatsAppSession? Session{get=>Model.SelectedProviderSession;set{if(!Equals(value,Session))Request(()=>Model.SelectedProviderSession=value);}}
/// <summary>
/// Selection is derived from the model by reference identity, so a row is selected only if its
/// provider or local object is the model's current one.
/// </summary>
public GroupListItem? Selected{get=>Rows.Concat(Unlinked).FirstOrDefault(row=>row.IsUnlinked?ReferenceEquals(Model.SelectedUnlinkedGroup,row.Local):ReferenceEquals(Model.SelectedProviderGroup,row.Provider));set{if(value is not null&&OwnsRow(value)&&!ReferenceEquals(Selected,value))Request(()=>SelectCore(value));}}
public bool IsProfile{get;private set;}
public bool IsList=>!IsProfile;
public bool PendingDiscard=>_pending is not null;
public bool IsModalOpen=>Binding.IsOpen||_openingBinding||RulesOpen;
public bool RulesOpen{get=>_rulesOpen;set{_rulesOpen=value;Notify();}}
/// <summary>
/// There are three levels. CanUsePage requires view rights with no discard prompt or modal.
/// CanBrowse also excludes loading and saving. CanEdit excludes any model work or busy links.
/// </summary>
public bool CanUsePage=>Model.CanView&&!PendingDiscard&&!IsModalOpen;
public bool CanBrowse=>CanUsePage&&!Model.IsBusy&&!Model.IsProviderListLoading&&!Model.IsSavingMembers&&AccountLinks?.IsBusy!=true;
public bool CanEdit=>CanUsePage&&!Model.IsWorking&&AccountLinks?.IsBusy!=true;
public bool CanEditLocal=>CanEdit&&Model.SelectedGroup is not null;
public bool HasSelection=>Selected is not null;
/// <summary>
/// Text typed into either new-member phone field counts as a draft.
/// </summary>
public bool IsDirty=>Model.SelectedGroup?.IsDirty==true||Model.Members.Any(row=>row.IsDirty)||!string.IsNullOrWhiteSpace(Model.NewOriginalPhone)||!string.IsNullOrWhiteSpace(Model.NewNormalizedPhone)||AccountLinks?.IsDirty==true;
public bool IsEmpty=>Model.HasLoaded&&!Model.IsWorking&&Model.ProviderGroups.Count==0&&!HasError;
/// <summary>
/// NoMatches means groups exist but none pass the search and policy filters, whereas IsEmpty means
/// there are no groups at all.
/// </summary>
public bool NoMatches=>Model.HasLoaded&&!Model.IsWorking&&Model.ProviderGroups.Count>0&&Rows.Count==0&&!HasError;
public bool HasError=>!string.IsNullOrWhiteSpace(Model.ErrorMessage);
public bool IsLoadingLinks{get;private set;}
public bool IsBusy=>Model.IsWorking||_openingBinding||IsLoadingLinks||AccountLinks?.IsBusy==true;
public bool HasUnlinked=>Unlinked.Count>0;
public bool NoMembers=>!Model.IsWorking&&Model.Members.Count==0;
public bool NoParticipants=>!Model.IsWorking&&Model.ProviderParticipants.Count==0;
/// <summary>
/// This is true only when the loaded daily-entry links belong to the selected group and that list
/// is empty.
/// </summary>
public bool NoLinks=>Model.LoadedDailyEntryGroupId==Model.SelectedGroup?.WhatsAppGroupId&&Model.DailyEntryLinks.Count==0;
public bool CanChangeBindingSource=>Binding.IsOpen&&!Binding.IsDirty&&!Binding.IsBusy;
public string Title=>Model.SelectedProviderGroup?.Name??Model.SelectedGroup?.GroupName??ReplacementText.G1Title;
public string Source=>Model.SelectedProviderGroup?.SourceLabel??ReplacementText.G1Unlinked;
/// <summary>
/// Shows visible rows against all provider groups, for example 3 shown of 10.
/// </summary>
public string Count=>string.Format(ReplacementText.G1Count,Rows.Count,Model.ProviderGroups.Count);
public string? BindingError{get;private set;}
/// <summary>
/// Values not in the offered list are ignored, as are changes while the session has edits or is
/// busy. The open is started without awaiting.
/// </summary>
public TemplateProducerOption? SelectedBindingSource{get=>_bindingSource;set{if(value is not null&&BindingSources.Contains(value)&&!Binding.IsDirty&&!Binding.IsBusy){_bindingSource=value;_=Binding.OpenAsync(value);Notify();}}}
public RelayCommand OpenCommand{get;}public RelayCommand BackCommand{get;}public RelayCommand RefreshCommand{get;}public RelayCommand SaveCommand{get;}public RelayCommand RevertCommand{get;}public RelayCommand SyncCommand{get;}public RelayCommand KeepCommand{get;}public RelayCommand DiscardCommand{get;}
public RelayCommand AddMemberCommand{get;}public RelayCommand SaveMemberCommand{get;}public RelayCommand RevertMemberCommand{get;}public RelayCommand DeleteMemberCommand{get;}public RelayCommand UseParticipantCommand{get;}public RelayCommand RulesCommand{get;}public AsyncRelayCommand LoadLinksCommand{get;}public AsyncRelayCommand OpenBindingCommand{get;}
}
