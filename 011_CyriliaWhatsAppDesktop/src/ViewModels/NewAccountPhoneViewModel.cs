/*
 * Input models for adding a phone, an operation or a group link to an account. Each holds the
 * user's entries and exposes a command that passes the model itself to a callback supplied by its
 * creator. Each also has a status message that the caller can set. Setters raise change
 * notifications without comparing old and new values. The operation and group-link models enable
 * their command only once a choice is made, and re-evaluate it from the selection setter; the
 * phone model's command has no enablement condition, so its checks are in Validate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class NewAccountPhoneViewModel : INotifyPropertyChanged
{
    private readonly Func<NewAccountPhoneViewModel, Task> _create;
    public NewAccountPhoneViewModel(Func<NewAccountPhoneViewModel, Task> create) { _create = create; AddCommand = new AsyncRelayCommand(() => _create(this)); }
    private string _phone = "";
    /// <summary>
    /// New phones start enabled and selected, and not primary.
    /// </summary>
    private bool _enabled = true;
    private bool _primary;
    private bool _selected = true;
    private string? _status;
    public string Phone { get => _phone; set { _phone = value; OnChanged(); } }
    /// <summary>
    /// Marking a phone primary also enables it; clearing primary leaves IsEnabled unchanged.
    /// </summary>
    public bool IsPrimary { get => _primary; set { _primary = value; if (value) IsEnabled = true; OnChanged(); } }
    public bool IsEnabled { get => _enabled; set { _enabled = value; OnChanged(); } }
    public bool IsSelected { get => _selected; set { _selected = value; OnChanged(); } }
    public string? StatusMessage { get => _status; set { _status = value; OnChanged(); } }
    public AsyncRelayCommand AddCommand { get; }
    /// <summary>
    /// Returns the first failure: a blank phone, then a phone that is primary but disabled. The
    /// second case can still occur if IsEnabled is cleared after IsPrimary was set. Otherwise it
    /// returns null.
    /// </summary>
    public string? Validate() => string.IsNullOrWhiteSpace(Phone) ? "أدخل رقم الهاتف." : IsPrimary && !IsEnabled ? "الهاتف الرئيسي يجب أن يكون مفعّلًا." : null;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public sealed class NewAccountOperationViewModel : INotifyPropertyChanged
{
    private readonly Func<NewAccountOperationViewModel, Task> _create;
    /// <summary>
    /// AddCommand is assigned in the constructor, before any setter runs, because the OperationCode
    /// setter calls it.
    /// </summary>
    public NewAccountOperationViewModel(IReadOnlyList<string> available, Func<NewAccountOperationViewModel, Task> create) { AvailableOperationCodes = available; _create = create; AddCommand = new AsyncRelayCommand(() => _create(this), () => OperationCode is not null); }
    public IReadOnlyList<string> AvailableOperationCodes { get; }
    private string? _code;
    private string? _status;
    /// <summary>
    /// Raises CanExecuteChanged again so that AddCommand enables as soon as a code is chosen.
    /// </summary>
    public string? OperationCode { get => _code; set { _code = value; OnChanged(); AddCommand.RaiseCanExecuteChanged(); } }
    public string? StatusMessage { get => _status; set { _status = value; OnChanged(); } }
    public AsyncRelayCommand AddCommand { get; }
    /// <summary>
    /// A null code and an unsupported code both return the error message; the account operation
    /// catalog decides which codes are supported.
    /// </summary>
    public string? Validate() => Cyrilia.WhatsApp.Application.Accounts.AccountOperationCatalog.IsSupported(OperationCode) ? null : "اختر عملية مدعومة.";
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public sealed class NewAccountGroupLinkViewModel : INotifyPropertyChanged
{
    private readonly Func<NewAccountGroupLinkViewModel, Task> _link;
    /// <summary>
    /// LinkCommand is enabled only while a group is selected; this model has no Validate, so the
    /// selection is its only check.
    /// </summary>
    public NewAccountGroupLinkViewModel(IReadOnlyList<Cyrilia.WhatsApp.Application.Accounts.WhatsAppGroupCatalogItem> available, Func<NewAccountGroupLinkViewModel, Task> link) { AvailableGroups = available; _link = link; LinkCommand = new AsyncRelayCommand(() => _link(this), () => SelectedGroup is not null); }
    public IReadOnlyList<Cyrilia.WhatsApp.Application.Accounts.WhatsAppGroupCatalogItem> AvailableGroups { get; }
    private Cyrilia.WhatsApp.Application.Accounts.WhatsAppGroupCatalogItem? _selected;
    private string? _status;
    /// <summary>
    /// Setting the selection to null disables LinkCommand again.
    /// </summary>
    public Cyrilia.WhatsApp.Application.Accounts.WhatsAppGroupCatalogItem? SelectedGroup { get => _selected; set { _selected = value; OnChanged(); LinkCommand.RaiseCanExecuteChanged(); } }
    public string? StatusMessage { get => _status; set { _status = value; OnChanged(); } }
    public AsyncRelayCommand LinkCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
