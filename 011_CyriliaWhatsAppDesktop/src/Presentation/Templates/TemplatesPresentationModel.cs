/*
 * Drives a templates screen with four tabs (defaults, published, customizations, local texts), a
 * producer scope filter, and editing of a catalog row either in a per-kind binding editor or in a
 * separate daily-entry rules flow. User actions reach the workspace, the local session or the view
 * model through commands, and most of them pass through RequestAsync. When there are unsaved
 * edits, RequestAsync parks the action until the user discards or keeps the edits. AttachAsync
 * must run before anything acts, because CanInteract requires the attached flag. Dispose undoes
 * the subscriptions that AttachAsync made.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Templates;
using Cyrilia.WhatsApp.Desktop.Presentation.Automation;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Provider.Abstractions;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates { public sealed class TemplatesPresentationModel:INotifyPropertyChanged,IDisposable { private bool _attached; private long _authorizationVersion; private Func<Task> _pending; private TemplatesTab _tab; private TemplateCatalogRow _selectedRow; private ContextBindingSession _binding; private int _saveVersion; private readonly Dictionary<TemplateProducerKind,TemplateBindingEditorViewModel> _editors; private TemplateScopeChoice _scope;
/// <summary>
/// The local session receives RequestAsync and a CanInteract predicate, so its own actions go
/// through the same dirty-edit gate as the tabs.
/// </summary>
public TemplatesPresentationModel(TemplatesViewModel model){Model=model;Workspace=model.Workspace!;_editors=new();Search=string.Empty;Local=new TemplateLocalSession(model,RequestAsync,()=>CanInteract);
Tabs=new[]{new TemplateTabChoice(TemplatesTab.Defaults,TemplatesText.Defaults),new(TemplatesTab.Published,TemplatesText.Published),new(TemplatesTab.Customizations,TemplatesText.Customizations),new(TemplatesTab.LocalTexts,TemplatesText.LocalTexts)};
// The first scope has a null kind and stands for all scopes, and it is the initial selection.
Scopes=new[]{new TemplateScopeChoice(null,TemplatesText.AllScopes),CreateScope(TemplateProducerKind.AccountOperation),CreateScope(TemplateProducerKind.GroupRule),CreateScope(TemplateProducerKind.ScheduledJob),CreateScope(TemplateProducerKind.AutoReplyCommand),CreateScope(TemplateProducerKind.DailyEntryRule)};_scope=Scopes[0];
RefreshCommand=new(RequestRefreshAsync,CanRefresh);MorePublishedCommand=new(LoadMorePublishedAsync,CanLoadMorePublished);MoreCustomizationsCommand=new(LoadMoreCustomizationsAsync,CanLoadMoreCustomizations);SearchCommand=new(RequestSearchAsync,CanSearch);NewLocalCommand=new(RequestNewLocalAsync,CanNewLocal);
OpenRowCommand=new(OpenRow,CanOpenRow);CloseBindingCommand=new(RequestCloseBindingAsync,CanCloseBinding);UsePublicationCommand=new(UsePublicationAsync,CanUsePublication);KeepCommand=new(Keep);DiscardCommand=new(DiscardAsync,CanDiscard);}
public TemplatesViewModel Model {get;}
public TemplatesViewModel Templates=>Model;
public System.Windows.Visibility BindingVisibility=>HasBinding?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
public System.Windows.Visibility DiscardVisibility=>PendingDiscard?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
public TemplateWorkspaceModel Workspace {get;}
public TemplateLocalSession Local {get;}
public IReadOnlyList<TemplateTabChoice> Tabs {get;}
public IReadOnlyList<TemplateScopeChoice> Scopes {get;}
public TemplatesTab Tab=>_tab;
/// <summary>
/// SelectTabAsync is started without awaiting. If the request is rejected or parked, _tab keeps its
/// old value, and Notify lets the view re-read the getter and snap back to the current tab.
/// </summary>
public TemplateTabChoice SelectedTab {get=>Tabs.Single(item=>item.Tab==Tab);set {if(value!=null&&Tabs.Contains(value)&&value.Tab!=Tab){SelectTabAsync(value.Tab);Notify();}}}
public bool IsDefaults=>Tab==TemplatesTab.Defaults;
public bool IsPublished=>Tab==TemplatesTab.Published;
public bool IsCustomizations=>Tab==TemplatesTab.Customizations;
public bool IsLocal=>Tab==TemplatesTab.LocalTexts;
/// <summary>
/// While a discard prompt or the rules flow is open, this is false, and RequestAsync ignores
/// further requests instead of queuing them.
/// </summary>
public bool CanInteract => _attached && Model.CanView && !PendingDiscard && !RulesOpen;
public bool CanUseMain => CanInteract && !HasBinding;
public bool PendingDiscard => _pending != null;
public bool RulesOpen {get;private set;}
public bool IsWriting => Model.IsBusy || Local.IsLoading || Binding?.Editor?.IsSaving == true;
public bool IsDirty => Local.IsDirty || Binding?.IsDirty == true;
/// <summary>
/// The local tab counts as loading while the view model is busy or the local session is loading.
/// </summary>
public bool IsLoading => IsDefaults?Workspace.IsDefaultsLoading:IsPublished?Workspace.IsPublishedLoading:IsCustomizations?Workspace.IsCustomizationsLoading:Model.IsBusy||Local.IsLoading;
/// <summary>
/// An action error takes precedence over the load error of the current tab.
/// </summary>
public string? ActionError {get;private set;} public string? Error => ActionError ?? (IsDefaults?Workspace.DefaultsError:IsPublished?Workspace.PublishedError:IsCustomizations?Workspace.CustomizationsError:Model.ErrorMessage);
public string Search {get;set;}
/// <summary>
/// A changed scope does not reload by itself. It only takes effect on the next search, refresh or
/// customization load, which read Scope.Kind.
/// </summary>
public TemplateScopeChoice Scope {get=>_scope;set {if(value!=null&&Scopes.Contains(value)&&CanInteract){_scope=value;Notify();}}} public TemplateCatalogRow? SelectedRow=>_selectedRow;
/// <summary>
/// Every tab other than Defaults is backed by the customizations collection.
/// </summary>
public ObservableCollection<TemplateCatalogRow> Rows=>IsDefaults?Workspace.Defaults:Workspace.Customizations;
public string EmptyRowsText=>IsDefaults?TemplatesText.NoDefaults:TemplatesText.NoCustomizations;
public bool IsRowsEmpty=>!IsLoading&&Rows.Count==0;
public ContextBindingSession? Binding=>_binding;
public bool HasBinding=>Binding?.IsOpen==true;
public AsyncRelayCommand RefreshCommand {get;}
public AsyncRelayCommand MorePublishedCommand {get;}
public AsyncRelayCommand MoreCustomizationsCommand {get;}
public AsyncRelayCommand SearchCommand {get;}

public AsyncRelayCommand NewLocalCommand {get;}
public RelayCommand OpenRowCommand {get;}
public AsyncRelayCommand CloseBindingCommand {get;}
public AsyncRelayCommand UsePublicationCommand {get;}
public RelayCommand KeepCommand {get;}
public AsyncRelayCommand DiscardCommand {get;}
public event Action<TemplateProducerOption>? RulesRequested;
public event PropertyChangedEventHandler? PropertyChanged;
/// <summary>
/// A second call does nothing. _attached is set first so that CanInteract can hold inside
/// LoadTabAsync. Calling Changed with a null name records the authorization version and notifies
/// every property.
/// </summary>
public async Task AttachAsync() {if(_attached)return;_attached=true;Model.ResumePresentation();Model.PropertyChanged+=Changed;Workspace.PropertyChanged+=Changed;Workspace.Attach();Local.Attach();Local.PropertyChanged+=Changed;AttachBinding();Changed(this,new PropertyChangedEventArgs(null));await LoadTabAsync();}
public Task SelectTabAsync(TemplatesTab tab)=>RequestAsync(async()=>{if(Tabs.Any(item=>item.Tab==tab)){await CloseBindingAsync();ActionError=null;_tab=tab;Notify();await LoadTabAsync();}});
/// <summary>
/// Calls that arrive while the screen is not interactive or a write is in progress are dropped.
/// When there are unsaved edits, the action is stored as _pending and nothing runs until
/// DiscardAsync executes it or Keep clears it.
/// </summary>
public Task RequestAsync(Func<Task> action) {if(!CanInteract||IsWriting)return Task.CompletedTask;if(IsDirty){_pending=action;Notify();return Task.CompletedTask;}return action();}
public Task OpenLocalAsync(MessageTemplateListItem item)=>RequestAsync(()=>Local.OpenAsync(item));
/// <summary>
/// The row must belong to the current tab's list and its source must be editable. Otherwise the
/// call does nothing.
/// </summary>
public Task OpenRowAsync(TemplateCatalogRow row) {if(!(IsDefaults?Workspace.Defaults:Workspace.Customizations).Contains(row)||!Workspace.CanEditSource(row.Source))return Task.CompletedTask;
return RequestAsync(async()=>{await CloseBindingAsync();ActionError=null;_selectedRow=row;
// Daily-entry rows open no binding. If the account id is positive and a rules factory exists,
// RulesOpen blocks interaction and the event hands the source to the listener until EndRulesAsync.
// In every case the row stays selected.
if(row.Source.Key.Kind==TemplateProducerKind.DailyEntryRule) {if(row.Source.NotificationAccountId is >0 and var accountId&&Workspace.DailyRulesFactory!=null) {RulesOpen=true;Notify();RulesRequested?.Invoke(row.Source);}return;}
// Editors are created once per producer kind and reused. If the factory is missing or returns
// null, no binding opens.
if(!_editors.TryGetValue(row.Source.Key.Kind,out var editor)) {editor=Workspace.EditorFactory?.Invoke(row.Source.Key.Kind);if(editor!=null)_editors.Add(row.Source.Key.Kind,editor);}if(editor==null)return;
// The editor's save version is recorded before opening, so that BindingChanged can tell a later
// save apart from other property changes.
_binding=new ContextBindingSession(editor);_saveVersion=editor.SaveVersion;AttachBinding();Notify();await _binding.OpenAsync(row.Source);Notify();});}
/// <summary>
/// After the rules flow closes, the selected row is reloaded so that saved rule changes show in the
/// catalog.
/// </summary>
public async Task EndRulesAsync() {RulesOpen=false;if(_selectedRow!=null)await Workspace.RefreshSavedRowAsync(_selectedRow.Source);Notify();}
public async Task<DailyEntryRulesViewModel?> ReadSelectedRuleAsync(TemplateProducerOption source) {
// Null is returned unless the rules flow is open for this exact source, the source is editable, it
// has a positive account id, and the factory yields a rules view model.
if(!RulesOpen||_selectedRow?.Source.Key!=source.Key||!Workspace.CanEditSource(source)||source.NotificationAccountId is not >0||Workspace.DailyRulesFactory?.Invoke() is not DailyEntryRulesViewModel rules)return null;
await rules.OpenAsync(new(source.NotificationAccountId.Value,source.AccountGroupLinkId,source.Name));var row=rules.Rules.SingleOrDefault(row=>row.Rule.Id==source.Key.Id);
// The checks run again after the awaited open, because the selection or edit rights may have
// changed meanwhile. On failure the rules model is closed and a rule-unavailable error is shown.
if(!Workspace.CanEditSource(source)||_selectedRow?.Source.Key!=source.Key||rules.Error!=null||row==null){rules.Close();ActionError=TemplatesText.RuleUnavailable;Notify();return null;}
rules.SelectedRule=row;ActionError=null;Notify();return rules;
}
/// <summary>
/// LoadTabAsync loads the published and customization tabs only when they are not yet loaded. On
/// the local tab, the dirty flag is read before loading, so a pending local edit keeps its
/// selection instead of accepting the reloaded one.
/// </summary>
public async Task ReadPublicationAsync(ProviderTemplateItem item){if(CanInteract&&IsPublished)await Workspace.ReadPublishedDetailsAsync(item);}async Task LoadTabAsync(){if(!CanInteract)return;if(IsDefaults)await Workspace.EnsureDefaultsAsync();else if(IsPublished&&!Workspace.PublishedLoaded)await Workspace.LoadPublishedAsync(false);else if(IsCustomizations&&!Workspace.CustomizationsLoaded)await Workspace.LoadCustomizationsAsync(Scope.Kind,Search);else if(IsLocal){var dirty=Local.IsDirty;await Model.EnsureLocalTemplatesLoadedAsync();if(!dirty)Local.AcceptLoadedSelection();}Notify();}
/// <summary>
/// Unlike LoadTabAsync, this reloads the current tab unconditionally and always accepts the
/// reloaded local selection.
/// </summary>
async Task RefreshAsync(){await CloseBindingAsync();ActionError=null;if(IsDefaults)await Workspace.LoadDefaultsAsync();else if(IsPublished)await Workspace.LoadPublishedAsync(false);else if(IsCustomizations)await Workspace.LoadCustomizationsAsync(Scope.Kind,Search);else {await Model.ReloadLocalTemplatesAsync();Local.AcceptLoadedSelection();}}
/// <summary>
/// AttachBinding removes the handler before adding it, so calling it again never subscribes twice.
/// </summary>
Task CloseBindingAsync(){if(_binding!=null){_binding.PropertyChanged-=BindingChanged;_binding.Reset();_binding.Dispose();_binding=null;}_selectedRow=null;Notify();return Task.CompletedTask;}void AttachBinding(){if(_binding!=null){_binding.Attach();_binding.PropertyChanged-=BindingChanged;_binding.PropertyChanged+=BindingChanged;}}
/// <summary>
/// A rising save version means the editor saved. The selected row is then refreshed in the
/// background, without awaiting.
/// </summary>
void BindingChanged(object? sender,PropertyChangedEventArgs args){if(Binding?.Editor is {} editor&&editor.SaveVersion!=_saveVersion){_saveVersion=editor.SaveVersion;if(_selectedRow is {} row)_=Workspace.RefreshSavedRowAsync(row.Source);}Notify();}
/// <summary>
/// A change in authorization version drops any parked action and closes the open binding, so
/// nothing prepared under the old rights goes on to run.
/// </summary>
void Changed(object? sender,PropertyChangedEventArgs args){if(_authorizationVersion!=Model.AuthorizationVersion){_authorizationVersion=Model.AuthorizationVersion;_pending=null;_=CloseBindingAsync();}Notify();}
/// <summary>
/// A null property name tells bindings that all properties changed. Every command except Keep then
/// re-evaluates its can-execute state.
/// </summary>
void Notify(){PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));RefreshCommand?.RaiseCanExecuteChanged();MorePublishedCommand?.RaiseCanExecuteChanged();MoreCustomizationsCommand?.RaiseCanExecuteChanged();SearchCommand?.RaiseCanExecuteChanged();NewLocalCommand?.RaiseCanExecuteChanged();OpenRowCommand?.RaiseCanExecuteChanged();CloseBindingCommand?.RaiseCanExecuteChanged();UsePublicationCommand?.RaiseCanExecuteChanged();DiscardCommand?.RaiseCanExecuteChanged();}
/// <summary>
/// The binding is disposed without Reset, unlike CloseBindingAsync.
/// </summary>
public void Dispose(){if(!_attached)return;_attached=false;Model.PropertyChanged-=Changed;Workspace.PropertyChanged-=Changed;Workspace.Dispose();Model.SuspendPresentation();Local.PropertyChanged-=Changed;Local.Dispose();if(_binding!=null){_binding.PropertyChanged-=BindingChanged;_binding.Dispose();}}
bool CanAct()=>CanInteract;
Task RequestRefreshAsync()=>RequestAsync(RefreshAsync);
bool CanRefresh()=>CanInteract&&!IsLoading;
/// <summary>
/// The paging commands call the workspace directly rather than through RequestAsync, so the
/// dirty-edit check does not apply to them.
/// </summary>
Task LoadMorePublishedAsync()=>Workspace.LoadPublishedAsync(true);
bool CanLoadMorePublished()=>CanInteract&&Workspace.HasMorePublished&&!Workspace.IsPublishedLoading;
Task LoadMoreCustomizationsAsync()=>Workspace.LoadCustomizationsAsync(Scope.Kind,Search,true);
bool CanLoadMoreCustomizations()=>CanInteract&&Workspace.HasMoreCustomizations&&!Workspace.IsCustomizationsLoading;
Task RequestSearchAsync()=>RequestAsync(()=>Workspace.LoadCustomizationsAsync(Scope.Kind,Search,false));
/// <summary>
/// Searches are limited to 200 characters and are blocked while customizations are loading.
/// </summary>
bool CanSearch()=>CanInteract&&Search.Length<=200&&!Workspace.IsCustomizationsLoading;
Task RequestNewLocalAsync()=>RequestAsync(Local.BeginNewAsync);
bool CanNewLocal()=>CanInteract&&IsLocal&&!Model.IsBusy;
void OpenRow(object value){if(value is TemplateCatalogRow row)_=OpenRowAsync(row);}
bool CanOpenRow(object value)=>CanInteract&&value is TemplateCatalogRow row&&Workspace.CanEditSource(row.Source);
Task RequestCloseBindingAsync()=>RequestAsync(CloseBindingAsync);
bool CanCloseBinding()=>CanInteract&&Binding!=null;
async Task UsePublicationAsync(){if(Binding?.Editor is {} editor)await editor.UseCurrentPublishedAsync();}
/// <summary>
/// Available only when the open binding allows field edits and its editor offers a current
/// published choice.
/// </summary>
bool CanUsePublication()=>CanInteract&&Binding is {CanEditFields:true} binding&&binding.Editor?.HasCurrentPublishedChoice==true;
void Keep(object parameter){_pending=null;Notify();}
/// <summary>
/// The parked action is cleared before it runs, which lets CanInteract become true again. For
/// example, a user with a dirty local text clicks the Published tab. Discard then reverts both
/// drafts and runs the parked tab switch, which closes the binding and loads the published tab.
/// </summary>
async Task DiscardAsync(){var pending=_pending;_pending=null;Local.Revert();Binding?.Editor?.RevertDraft();if(pending!=null&&CanInteract)await pending();Notify();}
/// <summary>
/// Discard stays disabled while a write is in progress, so reverting cannot overlap a save.
/// </summary>
bool CanDiscard()=>PendingDiscard&&!IsWriting;
static TemplateScopeChoice CreateScope(TemplateProducerKind kind)=>new TemplateScopeChoice(kind,TemplatesText.ScopeLabel(kind));}
}
