/*
 * Sits between the documents view and its view model and adds an editor session on top of the
 * model: whether an editor is open, whether it holds a new template, an advanced-edit switch, a
 * baseline snapshot for detecting unsaved edits, and a filtered list of catalog rows. Refresh,
 * new, close and open go through RequestAsync, which parks the action while the draft is dirty
 * until the user keeps or discards the edits. AttachAsync must run before any command is enabled,
 * because CanInteract requires it; it subscribes to the model and loads the catalog, and Dispose
 * undoes both. Each state change ends in Notify, which raises an all-properties change and
 * re-queries every command.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

public sealed class DocumentsPresentationModel : INotifyPropertyChanged, IDisposable
{
    private bool _attached;
    private bool _hasEditor;
    private bool _creating;
    private bool _advanced;
    /// <summary>
    /// Set when the model's save counter moves; the new baseline is taken only once the model is no
    /// longer busy, so the snapshot reflects the saved state rather than a draft mid-save.
    /// </summary>
    private bool _acceptSavedBaseline;
    /// <summary>
    /// Copies of the model's counters; Changed compares them with the live values to detect an
    /// authorization change or a completed save.
    /// </summary>
    private long _authorizationVersion;
    private int _saveVersion;
    /// <summary>
    /// Navigation action deferred by RequestAsync while the draft is dirty; a non-null value means
    /// the discard prompt is showing and blocks CanInteract.
    /// </summary>
    private Func<Task>? _pending;
    private DocumentDraftSnapshot? _baseline;
    /// <summary>
    /// Definition text as it was when Validate was last run; feedback is shown only while the
    /// current text still equals it.
    /// </summary>
    private string? _validatedDefinition;
    private string _search = string.Empty;

    public DocumentsPresentationModel(DocumentsViewModel model)
    {
        Model = model;
        _authorizationVersion = model.AuthorizationVersion;
        _saveVersion = model.SaveVersion;
        RefreshCommand = new(() => RequestAsync(RefreshCoreAsync), () => CanInteract && !Model.IsBusy);
        NewCommand = new(() => RequestAsync(NewCoreAsync), () => CanInteract && !Model.IsBusy);
        CloseCommand = new(() => RequestAsync(CloseCoreAsync), () => CanInteract && HasEditor && !Model.IsBusy);
        // Open accepts only catalog items still present in the model's template list, so a row
        // left over from an earlier load cannot be opened.
        OpenCommand = new(parameter =>
        {
            if (parameter is DocumentTemplateCatalogItem item)
                _ = OpenAsync(item);
        }, parameter => CanInteract && !Model.IsBusy && parameter is DocumentTemplateCatalogItem item && Model.Templates.Contains(item));
        SaveCommand = new(_ => Model.SaveCommand.Execute(null), _ => CanSave);
        // Preview stays disabled while the definition text has a validation error, in addition to
        // the model's own preview condition.
        PreviewCommand = new(_ => Model.PreviewCommand.Execute(null), _ =>
            CanInteract && HasEditor && DocumentDraftValidation.DefinitionError(Model.DefinitionText).Length == 0 &&
            Model.PreviewCommand.CanExecute(null));
        ValidateCommand = new(_ =>
        {
            _validatedDefinition = Model.DefinitionText;
            Notify();
        }, _ => CanEditFields);
        RevertCommand = new(_ => Revert(), _ => CanInteract && IsDirty && !Model.IsBusy);
        KeepCommand = new(_ =>
        {
            _pending = null;
            Notify();
        }, null);
        // The deferred action is taken and cleared before reverting, so CanInteract no longer
        // fails on PendingDiscard; the action then runs only if the view is still attached and
        // viewable.
        DiscardCommand = new(async () =>
        {
            var action = _pending;
            _pending = null;
            Revert();
            if (action is not null && CanInteract)
                await action();
            Notify();
        }, () => PendingDiscard && !Model.IsBusy);
    }

    public DocumentsViewModel Model { get; }
    public bool HasEditor => _hasEditor;
    public bool HasPreview => Model.PreviewImage is not null;
    public bool IsNew => _creating;
    public bool IsExisting => HasEditor && !IsNew;
    /// <summary>
    /// A new template is always dirty; an opened one is dirty when a fresh snapshot of the model
    /// compares unequal to the baseline.
    /// </summary>
    public bool IsDirty => HasEditor && (IsNew || _baseline != DocumentDraftSnapshot.Capture(Model));
    public bool PendingDiscard => _pending is not null;
    public bool CanInteract => _attached && Model.CanView && !PendingDiscard;
    public bool CanEditFields => CanInteract && HasEditor && Advanced && !Model.IsBusy;
    public bool CanChangeAdvanced => CanInteract && HasEditor && !Model.IsBusy;
    public bool DefinitionReadOnly => !CanEditFields;
    /// <summary>
    /// Save is also allowed with no edits when the selected template has no saved definition text,
    /// so such a template can still be saved.
    /// </summary>
    public bool CanSave => CanEditFields && (IsDirty || Model.Selected?.DefinitionText is null) &&
        ValidationError.Length == 0 && Model.SaveCommand.CanExecute(null);
    public string Error => Model.CatalogError ?? Model.ErrorMessage;
    public bool IsEmpty => Model.IsLoaded && Model.Templates.Count == 0 && !Model.IsBusy && Error is null;
    public bool NoMatches => Model.Templates.Count > 0 && Rows.Count == 0 && !Model.IsBusy;
    public string ValidationError => HasEditor ? DocumentDraftValidation.Error(Model) : string.Empty;
    /// <summary>
    /// Shows the Valid text when the last validated text is unchanged and has no definition error,
    /// the error itself when it is unchanged but has one, and nothing once the text has been edited
    /// after validation.
    /// </summary>
    public string ValidationFeedback =>
        _validatedDefinition == Model.DefinitionText &&
        DocumentDraftValidation.DefinitionError(Model.DefinitionText) is not { Length: > 0 }
            ? DocumentsText.Valid
            : _validatedDefinition == Model.DefinitionText
                ? DocumentDraftValidation.DefinitionError(Model.DefinitionText)!
                : string.Empty;
    /// <summary>
    /// While the catalog reports an error the revision number may be stale, so a pending-refresh
    /// label is shown instead of it.
    /// </summary>
    public string Revision => Model.CatalogError is null
        ? Model.Selected?.ActiveVersionNo?.ToString(System.Globalization.CultureInfo.CurrentCulture) ??
            DocumentsText.NoSavedRevision
        : DocumentsText.RevisionPendingRefresh;
    public bool Advanced
    {
        get => _advanced;
        set
        {
            // Assignments are ignored rather than queued while interaction is blocked or the model
            // is busy, so a toggle during a save has no effect.
            if (!CanInteract || Model.IsBusy) return;
            _advanced = value;
            Notify();
        }
    }
    public string Search
    {
        get => _search;
        set
        {
            _search = value ?? string.Empty;
            FilterRows();
            Notify();
        }
    }

    public ObservableCollection<DocumentTemplateCatalogItem> Rows { get; } = new();
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand NewCommand { get; }
    public AsyncRelayCommand CloseCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand ValidateCommand { get; }
    public RelayCommand RevertCommand { get; }
    public RelayCommand KeepCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Repeated calls return at once, so subscriptions are never doubled. After loading, the first
    /// template is opened automatically when no editor is open yet.
    /// </summary>
    public async Task AttachAsync()
    {
        if (_attached) return;
        _attached = true;
        Model.ResumePresentation();
        Model.PropertyChanged += Changed;
        Model.SaveCommand.CanExecuteChanged += OnOriginalCommandChanged;
        Model.PreviewCommand.CanExecuteChanged += OnOriginalCommandChanged;
        // Runs Changed once by hand so counters, baseline and rows match the model before loading
        // begins.
        Changed(this, new PropertyChangedEventArgs(null));
        await Model.EnsureLoadedAsync();
        FilterRows();
        if (!HasEditor && Model.Templates.FirstOrDefault() is { } template)
            OpenCore(template);
        Notify();
    }

    /// <summary>
    /// A clean draft runs the action at once; a dirty one stores it for DiscardCommand and returns
    /// without running it, so the caller's task completes before the action happens.
    /// </summary>
    public Task RequestAsync(Func<Task> action)
    {
        if (!CanInteract || Model.IsBusy) return Task.CompletedTask;
        if (IsDirty)
        {
            _pending = action;
            Notify();
            return Task.CompletedTask;
        }
        return action();
    }

    public Task OpenAsync(DocumentTemplateCatalogItem item)
    {
        if (!Model.Templates.Contains(item)) return Task.CompletedTask;
        return RequestAsync(() =>
        {
            OpenCore(item);
            return Task.CompletedTask;
        });
    }

    private void OpenCore(DocumentTemplateCatalogItem item)
    {
        // EditCommand loads the selected item into the model's draft fields before the baseline is
        // captured, so a freshly opened editor starts clean with advanced editing off.
        Model.Selected = item;
        Model.EditCommand.Execute(null);
        _creating = false;
        _hasEditor = true;
        _advanced = false;
        _validatedDefinition = null;
        _baseline = DocumentDraftSnapshot.Capture(Model);
        Notify();
    }

    private Task NewCoreAsync()
    {
        // A new template opens straight into advanced mode with no selection, and IsNew keeps it
        // dirty until it is saved or reverted.
        Model.NewCommand.Execute(null);
        Model.Selected = null;
        _creating = _hasEditor = _advanced = true;
        _validatedDefinition = null;
        _baseline = DocumentDraftSnapshot.Capture(Model);
        Notify();
        return Task.CompletedTask;
    }

    private Task CloseCoreAsync()
    {
        _hasEditor = _creating = false;
        Model.Selected = null;
        Notify();
        return Task.CompletedTask;
    }

    private async Task RefreshCoreAsync()
    {
        // The editing id is read before reloading so the same template can be reopened from the
        // fresh catalog; if it is gone the first template opens, and with an empty catalog the
        // editor closes.
        var id = Model.EditingId;
        await Model.ReloadAsync();
        FilterRows();
        if (Model.ErrorMessage is null && Model.CanView)
        {
            var selected = Model.Templates.FirstOrDefault(row => row.DocumentTemplateId == id) ?? Model.Templates.FirstOrDefault();
            if (selected is not null)
                OpenCore(selected);
            else
                await CloseCoreAsync();
        }
        Notify();
    }

    private void Revert()
    {
        // Reverting a new template closes the editor because there is nothing saved to return to;
        // an opened one gets the baseline written back into the model.
        if (IsNew)
            _hasEditor = _creating = false;
        else
            _baseline?.Apply(Model);
        _validatedDefinition = null;
        Notify();
    }

    private void FilterRows()
    {
        var search = Search.Trim();
        // Matches the trimmed search text case-insensitively against code, display name and report
        // code; for example "inv" matches a template coded INV-01. An empty search keeps every
        // template.
        var rows = Model.Templates.Where(row => search.Length == 0 || new[]
        {
            row.TemplateCode, row.DisplayName, row.ReportCode ?? string.Empty
        }.Any(text => text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        // The collection is rebuilt only when the filtered sequence differs, which avoids reset
        // notifications on each model change.
        if (Rows.SequenceEqual(rows)) return;
        Rows.Clear();
        foreach (var row in rows)
            Rows.Add(row);
    }

    private void Changed(object? sender, PropertyChangedEventArgs args)
    {
        // An authorization change ends the editor session entirely and drops any deferred action.
        if (_authorizationVersion != Model.AuthorizationVersion)
        {
            _authorizationVersion = Model.AuthorizationVersion;
            _pending = null;
            _hasEditor = _creating = _advanced = false;
            _baseline = null;
        }
        // A completed save turns a new template into an existing one and marks the baseline for
        // recapture once the model is idle.
        if (_saveVersion != Model.SaveVersion)
        {
            _saveVersion = Model.SaveVersion;
            _creating = false;
            _acceptSavedBaseline = true;
        }
        if (_acceptSavedBaseline && !Model.IsBusy)
        {
            _acceptSavedBaseline = false;
            _baseline = DocumentDraftSnapshot.Capture(Model);
        }
        FilterRows();
        Notify();
    }

    private void Notify()
    {
        PropertyChanged?.Invoke(this, new(null));
        RefreshCommand?.RaiseCanExecuteChanged();
        NewCommand?.RaiseCanExecuteChanged();
        OpenCommand?.RaiseCanExecuteChanged();
        CloseCommand?.RaiseCanExecuteChanged();
        SaveCommand?.RaiseCanExecuteChanged();
        PreviewCommand?.RaiseCanExecuteChanged();
        ValidateCommand?.RaiseCanExecuteChanged();
        RevertCommand?.RaiseCanExecuteChanged();
        DiscardCommand?.RaiseCanExecuteChanged();
    }

    private void OnOriginalCommandChanged(object? sender, EventArgs args) => Notify();
    public void Dispose()
    {
        // Only an attached wrapper unsubscribes, and SuspendPresentation pairs with the
        // ResumePresentation call in AttachAsync.
        if (!_attached) return;
        _attached = false;
        Model.PropertyChanged -= Changed;
        Model.SaveCommand.CanExecuteChanged -= OnOriginalCommandChanged;
        Model.PreviewCommand.CanExecuteChanged -= OnOriginalCommandChanged;
        Model.SuspendPresentation();
    }
}
