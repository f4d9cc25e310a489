/*
 * Wraps a ProviderViewModel for a WPF view, adding an editor state (connection, new session or
 * route) whose draft values are compared against a captured baseline to detect unsaved changes,
 * plus a searchable session list. The navigation and action commands funnel through RequestAsync,
 * which parks the requested action in _pending while an open editor is dirty; KeepCommand drops
 * it, and DiscardCommand restores the baseline, closes the editor and then runs it. AttachAsync
 * subscribes to the model's property, collection and command changes, and OnChanged reconciles
 * editor state with them: it resets everything when the authentication version moves, gives new
 * errors to the open editor, and closes an editor once the matching save counter advances. Notify
 * raises a blanket property change and re-queries the commands after every state change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Windows.Input;
using System.Globalization;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public sealed class ProviderPresentationModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Draft values captured when an editor opens or when the model settles with no editor open;
    /// IsDirty compares against it and Restore writes it back.
    /// </summary>
    private ProviderDraftSnapshot _baseline;
    private ProviderEditorMode _mode;
    /// <summary>
    /// Original key of the route being edited; null means a new route, which also selects the "new
    /// route" title.
    /// </summary>
    private ProviderRouteKey? _routeKey;
    private Guid? _routeTargetId;
    private WhatsAppDeviceRouteRow? _selectedRoute;
    private WhatsAppDeviceRouteRow? _editedRoute;
    private string? _editorError;
    /// <summary>
    /// Last model ErrorMessage seen, so only a change is treated as a new error.
    /// </summary>
    private string? _seenError;
    private string _priorityText = "100";
    private string _search = string.Empty;
    private bool _attached;
    /// <summary>
    /// Action deferred until the user keeps or discards their edits; non-null is what
    /// PendingDiscard reports.
    /// </summary>
    private Func<Task>? _pending;
    /// <summary>
    /// Last seen save counters from the model; a counter moving while its editor is open means that
    /// save finished.
    /// </summary>
    private int _accountVersion;
    private int _createVersion;
    private int _routeVersion;
    private int _authVersion;

    public ProviderPresentationModel(ProviderViewModel model)
    {
        Model = model;
        // The predicate is false while an editor is open or a discard prompt is pending.
        QrPolling = new(model, () => !HasEditor && !PendingDiscard);
        Rows = new(model.WhatsAppSessions) { Filter = Matches };
        _baseline = Capture();
        // The second lambda is the can-execute check, re-evaluated whenever Notify raises
        // CanExecuteChanged.
        OpenConnectionCommand = new(_ => _ = RequestAsync(() => OpenAsync(ProviderEditorMode.Connection)), _ => Model.CanEditConnection && !PendingDiscard);
        NewSessionCommand = new(_ => _ = RequestAsync(() => OpenAsync(ProviderEditorMode.CreateSession)), _ => Model.CreateWhatsAppSessionCommand.CanExecute(null));
        NewRouteCommand = new(_ => _ = RequestAsync(NewRouteAsync), _ => CanInteract && Model.HasDeviceCatalog);
        EditRouteCommand = new(_ => _ = RequestAsync(EditRouteAsync), _ => CanInteract && SelectedRoute is not null);
        DeleteRouteCommand = new(_ => _ = RequestAsync(DeleteRouteAsync), _ => CanInteract && SelectedRoute is not null);
        DeleteSessionCommand = new(_ => _ = RequestAsync(() => ExecuteAsync(Model.DeleteSessionCommand)), _ => Model.DeleteSessionCommand.CanExecute(null));
        RefreshCommand = new(_ => _ = RequestAsync(() => ExecuteAsync(Model.RefreshCommand)), _ => Model.RefreshCommand.CanExecute(null));
        SignInCommand = new(_ => _ = RequestAsync(() => ExecuteAsync(Model.ReauthenticateCommand)), _ => Model.ReauthenticateCommand.CanExecute(null));
        SignOutCommand = new(_ => _ = RequestAsync(() => ExecuteAsync(Model.DisconnectCommand)), _ => Model.DisconnectCommand.CanExecute(null));
        // Closing runs a no-op through RequestAsync, so a dirty editor gets the same keep/discard
        // prompt and a clean one is closed by RequestAsync itself.
        CloseCommand = new(_ => _ = RequestAsync(() => Task.CompletedTask), _ => HasEditor && !Model.IsBusy && !PendingDiscard);
        SaveCommand = new(_ => Save(), _ => CanSave);
        RouteSaveCommand = new(SaveRouteAsync, () => CanSaveRoute);
        // The editor stays open with its edits intact.
        KeepCommand = new(_ => { _pending = null; Notify(); });
        // The action is taken and cleared first; the baseline values go back into the model before
        // CloseEditor recaptures, and the action runs only if the model can still be viewed.
        DiscardCommand = new(async () => { var action = _pending; _pending = null; Restore(); CloseEditor(); if (action is not null && Model.CanView) await action(); Notify(); });
    }

    public ProviderViewModel Model { get; }
    public ProviderQrPollingController QrPolling { get; }
    public ListCollectionView Rows { get; }
    public ProviderEditorMode Mode => _mode;
    public bool HasEditor => _mode != ProviderEditorMode.None;
    public bool ConnectionOrCreateEditor => ConnectionEditor || CreateEditor;
    public bool ConnectionEditor => _mode == ProviderEditorMode.Connection;
    public bool CreateEditor => _mode == ProviderEditorMode.CreateSession;
    public bool RouteEditor => _mode == ProviderEditorMode.Route;
    public bool ExistingRoute => _routeKey is not null;
    public bool PendingDiscard => _pending is not null;
    public bool CanInteract => Model.CanMutate && !PendingDiscard;
    public bool CanEdit => (ConnectionEditor ? Model.CanEditConnection : Model.CanMutate) && !PendingDiscard;
    public bool CanSelectSessions => Model.CanView && Model.IsLoaded && Model.CatalogError is null;
    public bool IsLoadingCatalog => Model.IsBusy && !Model.IsLoaded;
    public bool NoAccount => Model.IsLoaded && Model.Snapshot is null && Model.CatalogError is null;
    public bool AuthenticationRequired => Model.IsLoaded && Model.Snapshot is { HasActiveSession: false };
    public bool EmptySessions => Model.IsLoaded && Model.CanUseWhatsAppSessions && Model.WhatsAppSessions.Count == 0 && Model.CatalogError is null;
    public bool EmptyRoutes => Model.IsLoaded && Model.HasDeviceCatalog && Model.DeviceRoutes.Count == 0 && Model.CatalogError is null;
    public bool NoMatches => Model.WhatsAppSessions.Count > 0 && Rows.Count == 0;
    public string SessionCount => string.Format(ProviderText.SessionCountFormat, Model.WhatsAppSessions.Count);
    public string SelectedConnection => ProviderStateConverter.Connection(Model.SelectedWhatsAppSession?.Status);
    public string LoadedRouteCount => string.Format(ProviderText.LoadedRoutesFormat, Model.SelectedWhatsAppSession is { } selected ? Model.DeviceRoutes.Count(row => row.ProviderSessionId == selected.Id) : 0);

    public string? AuthenticationExpiry => Model.Snapshot?.ExpiresUtc is { } value
        ? value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : null;

    /// <summary>
    /// Any difference in a captured field, including the priority text or route target, counts as
    /// dirty.
    /// </summary>
    public bool IsDirty => HasEditor && Capture() != _baseline;
    /// <summary>
    /// The last failure while the editor is open; the model's own message is cleared by the reload
    /// that follows each operation.
    /// </summary>
    public string? EditorOperationError => HasEditor ? _editorError : null;
    public string SaveLabel => CreateEditor ? ProviderText.Create : ProviderText.SaveConnection;
    public string EditorTitle => ConnectionEditor ? ProviderText.Advanced : CreateEditor ? ProviderText.NewSessionTitle : ExistingRoute ? ProviderText.EditRoute : ProviderText.NewRoute;
    /// <summary>
    /// Null becomes empty, and Refresh reapplies the Matches filter to the session rows.
    /// </summary>
    public string Search { get => _search; set { _search = value ?? string.Empty; Rows.Refresh(); Notify(); } }
    public WhatsAppDeviceRouteRow? SelectedRoute { get => _selectedRoute; set { _selectedRoute = value; Notify(); } }
    public ProviderWhatsAppSession? SelectedSession => Model.SelectedWhatsAppSession;
    public IReadOnlyList<RouteDestinationOption> DestinationOptions => Model.RouteDestinationOptions;

    public Guid? RouteTargetId
    {
        get => _routeTargetId;
        set
        {
            // A null arriving while the model is busy is dropped so the chosen target survives;
            // non-null values always apply.
            if (value is null && Model.IsBusy) return;
            _routeTargetId = value;
            Notify();
        }
    }

    public string PriorityText { get => _priorityText; set { _priorityText = value ?? string.Empty; Notify(); } }
    /// <summary>
    /// Connection checks the URL, create requires a name, route uses ValidRoute; any other mode
    /// yields no error.
    /// </summary>
    public string ValidationError => ConnectionEditor ? ValidUrl(Model.BaseUrl) ? string.Empty : ProviderText.UrlInvalid : CreateEditor ? string.IsNullOrWhiteSpace(Model.NewSessionName) ? ProviderText.CreateNameRequired : string.Empty : RouteEditor && !ValidRoute() ? ProviderText.RouteTargetRequired : string.Empty;
    /// <summary>
    /// A create can be saved without edits because OpenAsync prefills defaults; a connection save
    /// needs a change, and create is blocked while RequiresReadback is set.
    /// </summary>
    public bool CanSave => CanEdit && (IsDirty || CreateEditor) && ValidationError.Length is 0 && (ConnectionEditor ? Model.SaveCommand.CanExecute(null) : CreateEditor && !Model.RequiresReadback && Model.CreateWhatsAppSessionCommand.CanExecute(null));

    /// <summary>
    /// A new route can be saved unchanged, an existing one only once dirty, and the model must
    /// accept the target session.
    /// </summary>
    public bool CanSaveRoute => CanEdit && RouteEditor && (IsDirty || !ExistingRoute) && ValidRoute() && RouteTargetId is { } target && Model.CanSaveRouteFor(target);

    public RelayCommand OpenConnectionCommand { get; }
    public RelayCommand NewSessionCommand { get; }
    public RelayCommand NewRouteCommand { get; }
    public RelayCommand EditRouteCommand { get; }
    public RelayCommand DeleteRouteCommand { get; }
    public RelayCommand DeleteSessionCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand SignInCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand SaveCommand { get; }
    public AsyncRelayCommand RouteSaveCommand { get; }
    public RelayCommand KeepCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }

    /// <summary>
    /// Subscriptions happen once, guarded by _attached, but resuming and loading run on every call;
    /// the closing OnChanged syncs counters, baseline and bindings with the loaded model.
    /// </summary>
    public async Task AttachAsync()
    {
        if (!_attached)
        {
            _attached = true;
            Model.PropertyChanged += OnChanged;
            Model.WhatsAppSessions.CollectionChanged += OnRowsChanged;
            Model.DeviceRoutes.CollectionChanged += OnRowsChanged;
            foreach (var command in ObservedCommands()) command.CanExecuteChanged += OnCommandChanged;
            QrPolling.Attach();
        }
        Model.ResumePresentation();
        await Model.EnsureLoadedAsync(CancellationToken.None);
        OnChanged(this, new(null));
    }

    /// <summary>
    /// Unsubscribes only what AttachAsync subscribed, then suspends the model and stops QR polling.
    /// </summary>
    public void Dispose()
    {
        if (_attached)
        {
            Model.PropertyChanged -= OnChanged;
            Model.WhatsAppSessions.CollectionChanged -= OnRowsChanged;
            Model.DeviceRoutes.CollectionChanged -= OnRowsChanged;
            foreach (var command in ObservedCommands()) command.CanExecuteChanged -= OnCommandChanged;
            _attached = false;
        }
        Model.SuspendPresentation();
        QrPolling.Dispose();
    }

    /// <summary>
    /// Model commands whose availability feeds this class's predicates; the same list is used to
    /// subscribe and to unsubscribe.
    /// </summary>
    private IEnumerable<ICommand> ObservedCommands()
    {
        return [Model.SaveCommand, Model.CreateWhatsAppSessionCommand, Model.RefreshCommand, Model.ReauthenticateCommand, Model.DisconnectCommand, Model.DeleteSessionCommand];
    }

    private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) => Notify();
    private void OnCommandChanged(object? sender, EventArgs args) => OnChanged(sender, new(null));

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A new authentication version drops any pending action, editor, route selection and
        // search without restoring draft values.
        if (_authVersion != Model.AuthenticationVersion)
        {
            _authVersion = Model.AuthenticationVersion;
            _pending = null;
            _mode = ProviderEditorMode.None;
            _routeKey = null;
            _routeTargetId = null;
            _selectedRoute = null;
            _search = string.Empty;
            Rows.Refresh();
        }
        // Only a message newly set while an editor is open is the editor's.
        if (Model.ErrorMessage != _seenError)
        {
            _seenError = Model.ErrorMessage;
            if (HasEditor && _seenError is not null) _editorError = _seenError;
        }
        // Only when idle: for example, with the connection editor open, _accountVersion 3 and
        // AccountSaveVersion now 4, the save has completed and the editor closes; all counters are
        // then resynced and, with no editor, the reloaded values become the new clean baseline.
        if (!Model.IsBusy)
        {
            if (ConnectionEditor && _accountVersion != Model.AccountSaveVersion || CreateEditor && _createVersion != Model.SessionCreateVersion || RouteEditor && _routeVersion != Model.RouteSaveVersion) CloseEditor();
            _accountVersion = Model.AccountSaveVersion;
            _createVersion = Model.SessionCreateVersion;
            _routeVersion = Model.RouteSaveVersion;
            if (!HasEditor) _baseline = Capture();
        }
        Notify();
    }

    /// <summary>
    /// Ignored while the model cannot be viewed, is busy, or a prompt is already pending; a dirty
    /// editor parks the action, otherwise the current editor closes before the action runs.
    /// </summary>
    public async Task RequestAsync(Func<Task> action)
    {
        if (!Model.CanView || Model.IsBusy || PendingDiscard) return;
        if (IsDirty) { _pending = action; Notify(); return; }
        CloseEditor();
        await action();
        Notify();
    }

    /// <summary>
    /// The baseline is captured after the create defaults are written, so those defaults do not
    /// make the editor dirty.
    /// </summary>
    private Task OpenAsync(ProviderEditorMode mode)
    {
        _mode = mode;
        _editorError = null;
        if (CreateEditor)
        {
            Model.NewSessionName = "Cyrilia";
            Model.NewSessionWebhookEnabled = false;
        }
        _baseline = Capture();
        Notify();
        return Task.CompletedTask;
    }

    /// <summary>
    /// New routes default to the selected session, "*" for operation and branch, the first
    /// destination option and priority 100 in both the model and the text field.
    /// </summary>
    private Task NewRouteAsync()
    {
        _routeKey = null;
        _routeTargetId = Model.SelectedWhatsAppSession?.Id;
        Model.RouteOperationCode = Model.RouteBranchScope = "*";
        Model.SelectedRouteDestination = Model.RouteDestinationOptions[0];
        Model.RoutePriority = 100;
        _priorityText = "100";
        return OpenAsync(ProviderEditorMode.Route);
    }

    /// <summary>
    /// Looks the route up by id in the current list rather than trusting the selected row; if it is
    /// gone, no editor opens. The original key is stored so ValidRoute can compare against it.
    /// </summary>
    private Task EditRouteAsync()
    {
        var route = Model.DeviceRoutes.FirstOrDefault(row => row.DeviceRouteId == SelectedRoute?.DeviceRouteId);
        if (route is null) return Task.CompletedTask;
        _routeKey = new(route.OperationCode, route.BranchScope, route.DestinationType, route.Priority);
        _editedRoute = route;
        _routeTargetId = route.ProviderSessionId;
        Model.RouteOperationCode = route.OperationCode;
        Model.RouteBranchScope = route.BranchScope;
        Model.SelectedRouteDestination = Model.RouteDestinationOptions.First(option => option.Value == route.DestinationType);
        Model.RoutePriority = route.Priority;
        _priorityText = route.Priority.ToString(CultureInfo.CurrentCulture);
        return OpenAsync(ProviderEditorMode.Route);
    }

    /// <summary>
    /// Same id lookup as editing; a route no longer in the list is silently skipped.
    /// </summary>
    private Task DeleteRouteAsync()
    {
        var route = Model.DeviceRoutes.FirstOrDefault(row => row.DeviceRouteId == SelectedRoute?.DeviceRouteId);
        return route is null ? Task.CompletedTask : Model.DeleteRouteAsync(route);
    }

    /// <summary>
    /// Recapturing makes IsDirty false; the route target and edited route are left as they were.
    /// </summary>
    private void CloseEditor()
    {
        _mode = ProviderEditorMode.None;
        _routeKey = null;
        _baseline = Capture();
        Notify();
    }

    /// <summary>
    /// Rechecks CanSave because Execute can be reached without the binding's check.
    /// </summary>
    private void Save()
    {
        if (!CanSave) return;
        if (ConnectionEditor) Model.SaveCommand.Execute(null);
        else if (CreateEditor) Model.CreateWhatsAppSessionCommand.Execute(null);
    }

    /// <summary>
    /// int.Parse cannot fail here: CanSaveRoute already ran ValidRoute, which parses the same text
    /// with the same culture. Only an existing route passes the row being replaced.
    /// </summary>
    private async Task SaveRouteAsync()
    {
        if (!CanSaveRoute || RouteTargetId is not { } target) return;
        Model.RoutePriority = int.Parse(PriorityText, CultureInfo.CurrentCulture);
        await Model.SaveRouteForSessionAsync(target, CancellationToken.None, ExistingRoute ? _editedRoute : null);
    }

    /// <summary>
    /// The target must be a loaded session, both codes non-blank and at most 100 characters after
    /// trimming, and the priority an integer in the current culture. For an existing route the
    /// operation, branch, destination and priority must still equal the original key, so only the
    /// target session can change; for example, key ("*", "*", d, 100) with priority text "50" is
    /// invalid.
    /// </summary>
    private bool ValidRoute()
    {
        return RouteTargetId is { } id && Model.WhatsAppSessions.Any(session => session.Id == id)
            && !string.IsNullOrWhiteSpace(Model.RouteOperationCode) && Model.RouteOperationCode.Trim().Length <= 100
            && !string.IsNullOrWhiteSpace(Model.RouteBranchScope) && Model.RouteBranchScope.Trim().Length <= 100
            && int.TryParse(PriorityText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var priority)
            && (_routeKey is null || _routeKey == new ProviderRouteKey(Model.RouteOperationCode, Model.RouteBranchScope, Model.SelectedRouteDestination.Value, priority));
    }

    private static bool ValidUrl(string value) => Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && !string.IsNullOrWhiteSpace(uri.Host);
    /// <summary>
    /// Covers every editor's fields at once, so a change in any of them makes the open editor
    /// dirty.
    /// </summary>
    private ProviderDraftSnapshot Capture() => new(Model.BaseUrl, Model.IsEnabled, Model.NewSessionName, Model.NewSessionWebhookEnabled, Model.RouteOperationCode, Model.RouteBranchScope, Model.SelectedRouteDestination.Value, PriorityText, RouteTargetId);

    /// <summary>
    /// Writes fields directly without raising notifications; DiscardCommand follows with
    /// CloseEditor, which notifies.
    /// </summary>
    private void Restore()
    {
        var draft = _baseline;
        Model.BaseUrl = draft.BaseUrl;
        Model.IsEnabled = draft.Enabled;
        Model.NewSessionName = draft.SessionName;
        Model.NewSessionWebhookEnabled = draft.Reception;
        Model.RouteOperationCode = draft.Operation;
        Model.RouteBranchScope = draft.Branch;
        Model.SelectedRouteDestination = Model.RouteDestinationOptions.First(option => option.Value == draft.Destination);
        _priorityText = draft.Priority;
        _routeTargetId = draft.Target;
    }

    /// <summary>
    /// Honours CanExecute and completes at once, without waiting for whatever the command starts.
    /// </summary>
    private static Task ExecuteAsync(ICommand command)
    {
        if (command.CanExecute(null)) command.Execute(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Case-insensitive substring search over name, phone number and id joined with spaces; an
    /// empty trimmed query shows every session, and non-session items are always hidden.
    /// </summary>
    private bool Matches(object value)
    {
        if (value is not ProviderWhatsAppSession session) return false;
        var q = Search.Trim();
        return q.Length is 0
            || (session.Name + " " + session.PhoneNumber + " " + session.Id).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null property name tells WPF bindings that every property changed; each command is then
    /// re-queried, DiscardCommand excepted.
    /// </summary>
    private void Notify()
    {
        PropertyChanged?.Invoke(this, new(null));
        foreach (var command in new[] { OpenConnectionCommand, NewSessionCommand, NewRouteCommand, EditRouteCommand, DeleteRouteCommand, DeleteSessionCommand, RefreshCommand, SignInCommand, SignOutCommand, CloseCommand, SaveCommand, KeepCommand }) command.RaiseCanExecuteChanged();
        RouteSaveCommand.RaiseCanExecuteChanged();
    }
}
