using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Editable row for one account phone. The number is fixed; the primary, enabled and selected
/// flags can be edited.
/// </summary>
public sealed class EditableAccountPhoneViewModel : EditableRowViewModel
{
    private readonly Func<EditableAccountPhoneViewModel, Task> _save;
    private readonly Func<EditableAccountPhoneViewModel, Task> _delete;
    private bool _isPrimary, _isEnabled, _isSelected;
    private bool _originalPrimary, _originalEnabled, _originalSelected;

    public EditableAccountPhoneViewModel(AccountPhoneItem item, Func<EditableAccountPhoneViewModel, Task> save, Func<EditableAccountPhoneViewModel, Task> delete)
    {
        _save = save; _delete = delete;
        AccountPhoneId = item.AccountPhoneId;
        OriginalPhone = item.OriginalPhone;
        NormalizedPhone = item.NormalizedPhone;
        _isPrimary = _originalPrimary = item.IsPrimary;
        _isEnabled = _originalEnabled = item.IsEnabled;
        _isSelected = _originalSelected = item.IsSelected;
        RowVersion = item.RowVersion.ToArray();
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => IsDirty && !IsSaving && !HasConflict);
        CancelCommand = new RelayCommand(_ => Cancel(), _ => IsDirty && !IsSaving && !HasConflict);
        DeleteCommand = new AsyncRelayCommand(() => _delete(this), () => !IsSaving && !HasConflict);
    }

    public long AccountPhoneId { get; }
    public string OriginalPhone { get; }
    public string NormalizedPhone { get; }
    public byte[] RowVersion { get; private set; }
    public bool IsPrimary { get => _isPrimary; set { if (_isPrimary == value) return; _isPrimary = value; OnPropertyChanged(); MarkDirty(); } }
    public bool IsEnabled { get => _isEnabled; set { if (_isEnabled == value) return; _isEnabled = value; OnPropertyChanged(); MarkDirty(); } }
    public bool IsSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); MarkDirty(); } }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }

    private async Task SaveAsync()
    {
        IsSaving = true;
        try { await _save(this).ConfigureAwait(true); }
        finally { IsSaving = false; }
    }

    public void Commit(byte[] newRowVersion)
    {
        RowVersion = newRowVersion.ToArray();
        _originalPrimary = IsPrimary; _originalEnabled = IsEnabled; _originalSelected = IsSelected;
        IsDirty = false;
        SetSaveSuccess("تم الحفظ");
    }

    private void Cancel()
    {
        _isPrimary = _originalPrimary; _isEnabled = _originalEnabled; _isSelected = _originalSelected;
        OnPropertyChanged(nameof(IsPrimary)); OnPropertyChanged(nameof(IsEnabled)); OnPropertyChanged(nameof(IsSelected));
        IsDirty = false; ClearSaveMessage();
    }

    protected override void RefreshCommands() { SaveCommand?.RaiseCanExecuteChanged(); CancelCommand?.RaiseCanExecuteChanged(); DeleteCommand?.RaiseCanExecuteChanged(); }
}
