/*
 * Edit row for one account-to-group link in which only the link's enabled flag can change; the
 * group fields are read-only copies of the item. Save and delete go through callbacks supplied by
 * the owner, and each callback receives this row. Commit takes the new row version and makes the
 * current flag the baseline that Cancel restores.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class EditableAccountGroupViewModel : EditableRowViewModel
{
    private readonly Func<EditableAccountGroupViewModel, Task> _save;
    private readonly Func<EditableAccountGroupViewModel, Task> _delete;
    private bool _linkEnabled;
    private bool _originalLinkEnabled;

    public EditableAccountGroupViewModel(AccountGroupItem item, Func<EditableAccountGroupViewModel, Task> save, Func<EditableAccountGroupViewModel, Task> delete)
    {
        _save = save; _delete = delete;
        AccountGroupLinkId = item.AccountGroupLinkId;
        WhatsAppGroupId = item.WhatsAppGroupId;
        ProviderGroupId = item.ProviderGroupId;
        GroupName = item.GroupName;
        GroupEnabled = item.GroupEnabled;
        // The current flag and the baseline both start from the item, and Cancel undoes edits by
        // copying the baseline back.
        _linkEnabled = _originalLinkEnabled = item.LinkEnabled;
        RowVersion = item.RowVersion.ToArray();
        // Save and Cancel are enabled only for a dirty row that is not saving and has no conflict;
        // Delete does not depend on dirtiness.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => IsDirty && !IsSaving && !HasConflict);
        CancelCommand = new RelayCommand(_ => Cancel(), _ => IsDirty && !IsSaving && !HasConflict);
        DeleteCommand = new AsyncRelayCommand(() => _delete(this), () => !IsSaving && !HasConflict);
    }

    public long AccountGroupLinkId { get; }
    public long WhatsAppGroupId { get; }
    public string ProviderGroupId { get; }
    public string GroupName { get; }
    public bool GroupEnabled { get; }
    public byte[] RowVersion { get; private set; }
    /// <summary>
    /// The setter skips equal values, so setting the same flag again does not mark the row dirty.
    /// </summary>
    public bool LinkEnabled { get => _linkEnabled; set { if (_linkEnabled == value) return; _linkEnabled = value; OnPropertyChanged(); MarkDirty(); } }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }

    private async Task SaveAsync()
    {
        IsSaving = true;
        // The finally block clears IsSaving even when the save callback throws, so the commands
        // can be re-enabled; the exception still propagates to the caller.
        try { await _save(this).ConfigureAwait(true); }
        finally { IsSaving = false; }
    }

    public void Commit(byte[] newRowVersion)
    {
        RowVersion = newRowVersion.ToArray();
        _originalLinkEnabled = LinkEnabled;
        IsDirty = false;
        SetSaveSuccess("تم الحفظ");
    }

    /// <summary>
    /// The field is restored directly instead of through the setter, which skips MarkDirty, so the
    /// change notification is raised by hand.
    /// </summary>
    private void Cancel() { _linkEnabled = _originalLinkEnabled; OnPropertyChanged(nameof(LinkEnabled)); IsDirty = false; ClearSaveMessage(); }
    /// <summary>
    /// The null-conditional calls cover any call made before the constructor has assigned the
    /// commands.
    /// </summary>
    protected override void RefreshCommands() { SaveCommand?.RaiseCanExecuteChanged(); CancelCommand?.RaiseCanExecuteChanged(); DeleteCommand?.RaiseCanExecuteChanged(); }
}
