/*
 * Keeps local editing state for one templates view model: a saved-text baseline, an assignment
 * draft and a loading flag. It derives dirty, validation and can-execute values from them.
 * Opening, creating and switching versions reset the baseline, and ModelChanged, subscribed by
 * Attach, resyncs when the model's authorization, text-save or assignment-save counters move. Each
 * change ends in Notify, which refreshes all bindings and the four commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Templates;
using Cyrilia.WhatsApp.Desktop.ViewModels;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;
public sealed class TemplateLocalSession : INotifyPropertyChanged, IDisposable
{
    private readonly Func<Func<Task>, Task> _request; private readonly Func<bool> _canInteract;
    /// <summary>
    /// These counters mirror the model's counters so ModelChanged can detect a move.
    /// _selectionVersion grows on each open, each authorization change and Dispose, so an older
    /// load can see that it was superseded.
    /// </summary>
    private bool _attached, _isNew; private long _authorizationVersion; private int _textSaveVersion, _assignmentSaveVersion;
    /// <summary>
    /// Set by a text save so that the baseline is read again once the model is no longer busy.
    /// </summary>
    private bool _textReloadPending;
    private int _selectionVersion;
    public bool IsLoading { get; private set; }
    /// <summary>
    /// Priority text other than exactly "100", even empty text, counts as an assignment draft.
    /// </summary>
    private string _baseline = string.Empty, _priority = "100";
    public TemplateLocalSession(TemplatesViewModel model, Func<Func<Task>, Task> request, Func<bool> canInteract)
    { Model = model; _request = request; _canInteract = canInteract; SaveCommand = new(_ => Save(), _ => CanSave); AssignCommand = new(_ => Assign(), _ => CanAssign); ClearAssignmentCommand = new(_ => ClearAssignment(), _ => CanEdit && HasAssignmentDraft); RevertCommand = new(_ => Revert(), _ => CanEdit && IsDirty); _authorizationVersion = model.AuthorizationVersion; Attach(); }
    public TemplatesViewModel Model { get; } public bool IsNew => _isNew; public bool IsEditing => !_isNew && Model.SelectedTemplate is not null; public bool HasEditor => IsNew || IsEditing;
    public bool CanEdit => _attached && _canInteract() && Model.CanView && !Model.IsBusy && !IsLoading;
    /// <summary>
    /// A new editor is dirty when its code, name or text is non-empty, and an existing one when
    /// DraftText differs from the baseline.
    /// </summary>
    public bool IsTextDirty => !IsLoading && (IsNew ? !string.IsNullOrEmpty(Model.NewTemplateCode) || !string.IsNullOrEmpty(Model.NewTemplateName) || !string.IsNullOrEmpty(Model.NewTemplateText) : IsEditing && Model.DraftText != _baseline);
    public bool HasAssignmentDraft => Model.SelectedOperation is not null || Model.SelectedAccount is not null || Model.SelectedGroup is not null || PriorityText != "100";
    public bool IsDirty => IsTextDirty || HasAssignmentDraft;
   public IReadOnlyList<string> Tokens => MessageTemplatePreview.Tokens;
    public string Preview => IsNew ? MessageTemplatePreview.RenderSample(Model.NewTemplateText) : Model.PreviewText;
    public string ValidationError
    {
        get
        {
            // Validate the text that this editor would save.
            var text = IsNew ? Model.NewTemplateText : Model.DraftText;
            // Only new templates check the code: once trimmed it needs 1 to 100 characters, so "
            // AB  " passes with length 2.
            if (IsNew && (string.IsNullOrWhiteSpace(Model.NewTemplateCode) || Model.NewTemplateCode.Trim().Length > 100))
                return TemplatesText.InvalidCode;
            if (string.IsNullOrWhiteSpace(text)) return TemplatesText.TextRequired;
            var validation = MessageTemplateTokenValidator.Validate(text);
            return validation.IsValid ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, TemplatesText.UnknownTokens, string.Join("، ", validation.UnknownTokens));
        }
    }
    public bool CanSave => CanEdit && HasEditor && IsTextDirty && ValidationError.Length == 0 && (IsNew ? Model.CreateTemplateCommand : Model.CreateVersionCommand).CanExecute(null);
    public string PriorityText { get => _priority; set { _priority = value ?? string.Empty; Notify(); } }
    /// <summary>
    /// NumberStyles.Integer accepts surrounding spaces and a sign, so " +7 " parses, while "7.0" or
    /// a value beyond the int range fails.
    /// </summary>
    public bool IsPriorityValid => int.TryParse(PriorityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
    /// <summary>
    /// The version must belong to the selected template, and each selected operation, account or
    /// group must still be listed. Account and group may be null.
    /// </summary>
    public bool CanAssign => CanEdit && IsEditing && IsPriorityValid && Model.SelectedVersion is not null && Model.SelectedVersion.MessageTemplateId == Model.SelectedTemplate!.MessageTemplateId && Model.SelectedOperation is { } op && Model.Operations.Contains(op) && (Model.SelectedAccount == null || Model.Accounts.Contains(Model.SelectedAccount)) && (Model.SelectedGroup == null || Model.Groups.Contains(Model.SelectedGroup)) && Model.AssignCommand.CanExecute(null);
    /// <summary>
    /// Invalid or non-editable choices are ignored. _request is not awaited, so the outer Notify
    /// makes bindings re-read Model.SelectedVersion, which stays on the old version until the
    /// deferred action switches it and resets the baseline and assignment.
    /// </summary>
    public MessageTemplateVersionItem? SelectedVersion { get => Model.SelectedVersion; set { if (value is not null && !ReferenceEquals(Model.SelectedVersion, value) && CanEdit && Model.Versions.Contains(value)) { _request(() => { Model.SelectedVersion = value; _baseline = Model.DraftText; ClearAssignment(); Notify(); return Task.CompletedTask; }); Notify(); } } }
    public RelayCommand SaveCommand { get; } public RelayCommand AssignCommand { get; } public RelayCommand ClearAssignmentCommand { get; } public RelayCommand RevertCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public async Task OpenAsync(MessageTemplateListItem item)
    {
        if (!Model.Templates.Contains(item)) return;
        _isNew = false;
        int version = ++_selectionVersion;
        long access = Model.AccessVersion;
        IsLoading = true;
        Notify();
        try
        {
            await Model.SelectTemplateAsync(item);
            // A superseded selection or an authorization change must not adopt
            // another template's draft as this editor's saved baseline.
            if (version != _selectionVersion || access != Model.AccessVersion || Model.SelectedTemplate?.MessageTemplateId != item.MessageTemplateId)
                return;
            _baseline = Model.DraftText;
            ClearAssignment();
        }
        finally
        {
            // Restore editability only for the latest selection.
            if (version == _selectionVersion)
            {
                IsLoading = false;
                Notify();
            }
        }
    }
    public async Task BeginNewAsync() { await Model.SelectTemplateAsync(null); Model.BeginLocalEditor(true); _isNew = true; _baseline = string.Empty; ClearAssignment(); Notify(); }
    public void AcceptLoadedSelection() { if (IsNew) return; _baseline = Model.DraftText; Notify(); }
    /// <summary>
    /// Clamps the range to the text. For "Hello", start 7 with length 3 becomes start 5 with length
    /// 0, which appends the token, and start 1 with length 10 replaces "ello".
    /// </summary>
    public void InsertToken(string token, int start, int length)
    { if (!CanEdit || !Tokens.Contains(token)) return; var text = IsNew ? Model.NewTemplateText : Model.DraftText; start = Math.Max(0, Math.Min(start, text.Length)); length = Math.Max(0, Math.Min(length, text.Length - start)); var edited = text.Remove(start, length).Insert(start, token); if (IsNew) Model.NewTemplateText = edited; else Model.DraftText = edited; }
    /// <summary>
    /// In new mode it calls BeginLocalEditor(true) and leaves new mode rather than restoring a
    /// baseline.
    /// </summary>
    public void Revert() { if (IsNew) { Model.BeginLocalEditor(true); _isNew = false; } else Model.DraftText = _baseline; ClearAssignment(); Notify(); }
    public void ClearAssignment() { Model.SelectedOperation = null; Model.SelectedAccount = null; Model.SelectedGroup = null; _priority = "100"; Notify(); }
    private void Save() { if (CanSave) (IsNew ? Model.CreateTemplateCommand : Model.CreateVersionCommand).Execute(null); }
    /// <summary>
    /// Parses the priority again and writes it to the model before the model's assign command runs.
    /// </summary>
    private void Assign() { if (CanAssign && int.TryParse(PriorityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var priority)) { Model.Priority = priority; Model.AssignCommand.Execute(null); } }
    public void Attach() { if (_attached) return; _attached = true; Model.PropertyChanged += ModelChanged; ModelChanged(this, new(null)); }
    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A new authorization resets local state and bumps _selectionVersion, so a pending
        // OpenAsync neither adopts a baseline nor clears IsLoading.
        if (_authorizationVersion != Model.AuthorizationVersion)
        {
            _authorizationVersion = Model.AuthorizationVersion;
            _selectionVersion++;
            IsLoading = false;
            _textReloadPending = false;
            _isNew = false;
            _baseline = string.Empty;
            _priority = "100";
        }
        // After a text save the editor leaves new mode and takes DraftText as its baseline, then
        // does so again once the model stops being busy.
        if (_textSaveVersion != Model.TextSaveVersion) { _textSaveVersion = Model.TextSaveVersion; _textReloadPending = true; _isNew = false; _baseline = Model.DraftText; }
        if (_textReloadPending && !Model.IsBusy) { _textReloadPending = false; _baseline = Model.DraftText; }
        if (_assignmentSaveVersion != Model.AssignmentSaveVersion) { _assignmentSaveVersion = Model.AssignmentSaveVersion; ClearAssignment(); }
        Notify();
    }
    /// <summary>
    /// A null property name marks every property as changed.
    /// </summary>
    private void Notify() { PropertyChanged?.Invoke(this, new(null)); SaveCommand?.RaiseCanExecuteChanged(); AssignCommand?.RaiseCanExecuteChanged(); RevertCommand?.RaiseCanExecuteChanged(); ClearAssignmentCommand?.RaiseCanExecuteChanged(); }
    /// <summary>
    /// Bumping _selectionVersion makes a running OpenAsync skip its baseline and IsLoading updates.
    /// </summary>
    public void Dispose() { if (!_attached) return; _attached = false; _selectionVersion++; IsLoading = false; Model.PropertyChanged -= ModelChanged; }
}
