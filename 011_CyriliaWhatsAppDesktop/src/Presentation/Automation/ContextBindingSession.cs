/*
 * Drives a flyout that edits one binding context through a shared TemplateBindingEditorViewModel,
 * adding open, close, customize, revert, reload and discard-confirmation state on top of it.
 * OpenAsync loads a source into the editor. Closing or reloading with unsaved changes first sets
 * PendingDiscard, and DiscardCommand then reverts and either reopens or closes. A generation
 * counter lets only the latest open clear the loading flag or record an error. Editor property
 * changes are forwarded through Notify, which raises every property and every command's
 * CanExecute, and Dispose unsubscribes from the editor.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;

/// <summary>
/// Flyout state for editing one binding context through the shared template
/// binding editor.
/// </summary>
public sealed class ContextBindingSession : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Set when the user chooses to override an inherited binding; cleared on open, on revert and
    /// whenever the editor's SaveVersion changes.
    /// </summary>
    private bool _customized;
    /// <summary>
    /// Incremented by each OpenAsync and by Reset, and an open whose captured value no longer
    /// matches leaves IsLoading and _error alone. Example: open A takes 1, open B takes 2; A
    /// finishing late sees 2 and skips its updates.
    /// </summary>
    private long _generation;
    private TemplateProducerOption? _source;
    private bool _attached;
    /// <summary>
    /// Records that the discard prompt came from ReloadCommand, so DiscardCommand reopens the
    /// source instead of closing the flyout.
    /// </summary>
    private bool _reloadPending;
    private string? _error;
    /// <summary>
    /// Last editor SaveVersion seen; a different value means a save or reset has happened since.
    /// </summary>
    private int _saveVersion;
    public ContextBindingSession(TemplateBindingEditorViewModel editor)
    {
        Editor = editor;
        _saveVersion = editor?.SaveVersion ?? 0;
        CloseCommand = new RelayCommand(_ => Close(), _ => !IsBusy && !PendingDiscard);
        KeepCommand = new RelayCommand(_ => { PendingDiscard = false; Notify(); });
        CustomizeCommand = new RelayCommand(_ => { _customized = true; Notify(); }, _ => IsInherited && !IsBusy);
        RevertCommand = new RelayCommand(_ => Revert(), _ => IsDirty && !IsBusy);
        SaveCommand = new RelayCommand(_ => Editor?.SaveCommand.Execute(null), _ => CanEditFields && (Editor?.SaveCommand.CanExecute(null) ?? false));
        // With unsaved changes, reload raises the discard prompt rather than overwriting the
        // draft.
        ReloadCommand = new AsyncRelayCommand(async () =>
        {
            if (IsDirty)
            {
                PendingDiscard = true;
                _reloadPending = true;
                Notify();
            }
            else if (_source is not null)
            {
                await OpenAsync(_source);
            }
        }, () => !IsBusy);
        DiscardCommand = new AsyncRelayCommand(async () =>
        {
            Revert();
            PendingDiscard = false;
            if (_reloadPending && _source is not null)
            {
                await OpenAsync(_source);
            }
            else
            {
                IsOpen = false;
                Notify();
            }
        }, () => !IsBusy);
        Attach();
    }
    public TemplateBindingEditorViewModel? Editor { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand KeepCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }
    public RelayCommand CustomizeCommand { get; }
    public RelayCommand RevertCommand { get; }
    public RelayCommand SaveCommand { get; }
    public AsyncRelayCommand ReloadCommand { get; }
    public bool IsOpen { get; private set; }
    public bool IsLoading { get; private set; }
    /// <summary>The session's own failure, else the editor's (a failed save, pin or test).</summary>
    public string? Error => _error ?? Editor?.Error;
    public bool PendingDiscard { get; private set; }
    public bool IsBusy => IsLoading || Editor?.IsBusy == true;
    public bool CanUseEditor => !PendingDiscard;
    /// <summary>
    /// Inherited means a binding is loaded but has no stored row version, and the selected source
    /// is either absent or not a type default.
    /// </summary>
    public bool IsInherited => Editor?.HasLoadedBinding == true &&
                               Editor.RowVersion is null &&
                               (Editor.SelectedSource is null ||
                                Editor.SelectedSource.Key.Kind != Cyrilia.WhatsApp.Application.Messaging.TemplateProducerKind.TypeDefault);
    public bool ShowCustomize => IsInherited && !_customized;
    public bool CanEditFields => !IsBusy && !PendingDiscard && Editor?.HasLoadedBinding == true &&
        (!IsInherited || _customized);
    /// <summary>
    /// A customization of an inherited binding counts as unsaved even before any field changes.
    /// </summary>
    public bool IsDirty => Editor?.HasUnsavedChanges == true || (IsInherited && _customized);
    public string Scope => _source?.Name ?? "";
    public async Task OpenAsync(TemplateProducerOption source)
    {
        var generation = ++_generation;
        _source = source;
        _customized = false;
        _reloadPending = false;
        _error = null;
        IsOpen = IsLoading = true;
        Notify();
        try
        {
            if (Editor is null)
            {
                // Without an editor the flyout still opens, showing the summary failure text.
                _error = ReplacementText.BindingSummaryFailed;
                return;
            }
            await Editor.OpenEditorAsync(source);
        }
        catch (Exception)
        {
            // A stale open's failure is dropped so it cannot overwrite the current open's state.
            if (generation == _generation)
            {
                _error = ReplacementText.BindingSummaryFailed;
            }
        }
        finally
        {
            if (generation == _generation)
            {
                IsLoading = false;
                Notify();
            }
        }
    }
    private void Close()
    {
        if (IsDirty)
        {
            PendingDiscard = true;
            // Closing clears any earlier reload intent, so confirming the discard closes the
            // flyout rather than reopening it.
            _reloadPending = false;
        }
        else
        {
            IsOpen = false;
        }
        Notify();
    }
    private void Revert()
    {
        Editor?.RevertDraft();
        _customized = false;
        Notify();
    }
    public void Reset()
    {
        // Bumping the generation makes any in-flight open skip its final IsLoading and error
        // updates.
        _generation++;
        IsOpen = IsLoading = PendingDiscard = false;
        if (Editor is not null)
            Editor.SelectedSource = null;
        Notify();
    }
    private void Notify()
    {
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        CloseCommand?.RaiseCanExecuteChanged();
        KeepCommand?.RaiseCanExecuteChanged();
        DiscardCommand?.RaiseCanExecuteChanged();
        CustomizeCommand?.RaiseCanExecuteChanged();
        RevertCommand?.RaiseCanExecuteChanged();
        SaveCommand?.RaiseCanExecuteChanged();
        ReloadCommand?.RaiseCanExecuteChanged();
    }
    public void Attach()
    {
        // Guarded so repeated Attach calls subscribe only once.
        if (_attached || Editor is null) return;
        _attached = true;
        Editor.PropertyChanged += OnEditorChanged;
    }
    private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Editor changes feed IsBusy, IsDirty, IsInherited and CanEditFields, so everything is
        // raised again. A save or reset ends a customization: the binding is then the stored one.
        if (Editor is not null && Editor.SaveVersion != _saveVersion)
        {
            _saveVersion = Editor.SaveVersion;
            _customized = false;
        }
        Notify();
    }
    public void Dispose()
    {
        if (!_attached || Editor is null) return;
        _attached = false;
        Editor.PropertyChanged -= OnEditorChanged;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
