using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Editable profile of one notification account: number, name and activation.
/// </summary>
public sealed class EditableNotificationAccountViewModel : EditableRowViewModel
{
    private readonly Func<EditableNotificationAccountViewModel, Task> _save;
    private string _accountNumber, _accountName;
    private bool _isEnabled;
    private string _originalNumber, _originalName;
    private bool _originalEnabled;

    public EditableNotificationAccountViewModel(AccountDetails details, Func<EditableNotificationAccountViewModel, Task> save)
    {
        _save = save;
        NotificationAccountId = details.NotificationAccountId;
        _accountNumber = _originalNumber = details.AccountNumber;
        _accountName = _originalName = details.AccountName;
        _isEnabled = _originalEnabled = details.IsEnabled;
        RowVersion = details.RowVersion.ToArray();
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => IsDirty && !IsSaving && !HasConflict);
        CancelCommand = new RelayCommand(_ => Cancel(), _ => IsDirty && !IsSaving);
    }

    public long NotificationAccountId { get; }
    public byte[] RowVersion { get; private set; }
    public string AccountNumber { get => _accountNumber; set { if (_accountNumber == value) return; _accountNumber = value ?? ""; OnPropertyChanged(); MarkDirty(); } }
    public string AccountName { get => _accountName; set { if (_accountName == value) return; _accountName = value ?? ""; OnPropertyChanged(); MarkDirty(); } }
    public bool IsEnabled { get => _isEnabled; set { if (_isEnabled == value) return; _isEnabled = value; OnPropertyChanged(); MarkDirty(); } }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private async Task SaveAsync()
    {
        IsSaving = true;
        try { await _save(this).ConfigureAwait(true); }
        finally { IsSaving = false; }
    }

    public void Commit(byte[] newRowVersion)
    {
        RowVersion = newRowVersion.ToArray();
        _originalNumber = AccountNumber; _originalName = AccountName; _originalEnabled = IsEnabled;
        IsDirty = false;
        SetSaveSuccess("تم الحفظ");
    }

    private void Cancel()
    {
        _accountNumber = _originalNumber; _accountName = _originalName; _isEnabled = _originalEnabled;
        OnPropertyChanged(nameof(AccountNumber)); OnPropertyChanged(nameof(AccountName)); OnPropertyChanged(nameof(IsEnabled));
        IsDirty = false; ClearSaveMessage();
    }

    protected override void RefreshCommands() { SaveCommand?.RaiseCanExecuteChanged(); CancelCommand?.RaiseCanExecuteChanged(); }
}
