/*
 * Edit row for one per-account operation setting. It holds an enable flag and five option values,
 * and each has a baseline copy. Every setter ignores unchanged values, raises a change
 * notification and marks the row dirty. Cancel copies the baselines back into the fields, and
 * Commit, given the new row version, makes the current values the baselines. Saving goes through a
 * callback supplied by the owner and is guarded by IsSaving. Validate checks that each byte choice
 * lies within its option list and that a render format is set whenever the content mode uses one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class EditableAccountOperationViewModel : EditableRowViewModel
{
    /// <summary>
    /// The option lists map the byte values 0 to 2 that Validate accepts to display labels; they
    /// are per-instance properties, not static.
    /// </summary>
    public IReadOnlyList<ByteChoice> PhoneSelectionOptions { get; } =
    [
        new ByteChoice(0, "الهاتف الرئيسي"),
        new ByteChoice(1, "كل الهواتف المفعلة"),
        new ByteChoice(2, "الهواتف المحددة"),
    ];
    public IReadOnlyList<ByteChoice> DestinationPolicyOptions { get; } =
    [
        new ByteChoice(0, "خاص فقط"),
        new ByteChoice(1, "مجموعة فقط"),
        new ByteChoice(2, "خاص + مجموعة"),
    ];
    public IReadOnlyList<ByteChoice> ContentModeOptions { get; } =
    [
        new ByteChoice(0, "نص + ملف"),
        new ByteChoice(1, "ملف فقط"),
        new ByteChoice(2, "نص فقط"),
    ];
    /// <summary>
    /// Render format offers only the values 1 and 2; Validate rejects any other value, including
    /// null, while the format applies.
    /// </summary>
    public IReadOnlyList<ByteChoice> RenderFormatOptions { get; } =
    [
        new ByteChoice(1, "PNG"),
        new ByteChoice(2, "PDF"),
    ];

    private readonly Func<EditableAccountOperationViewModel, Task> _save;
    private bool _isEnabled, _showBalance;
    private byte _phoneSelectionMode, _destinationPolicy, _contentMode;
    /// <summary>
    /// This is nullable because a content mode that ignores the format can leave it unset.
    /// </summary>
    private byte? _renderFormat;
    private bool _originalEnabled, _originalShowBalance;
    private byte _originalPhoneSelectionMode, _originalDestinationPolicy, _originalContentMode;
    private byte? _originalRenderFormat;

    public EditableAccountOperationViewModel(AccountOperationItem item, Func<EditableAccountOperationViewModel, Task> save)
    {
        _save = save;
        AccountOperationSettingId = item.AccountOperationSettingId;
        OperationCode = item.OperationCode;
        _isEnabled = _originalEnabled = item.IsEnabled;
        _showBalance = _originalShowBalance = item.ShowBalance;
        _phoneSelectionMode = _originalPhoneSelectionMode = item.PhoneSelectionMode;
        _destinationPolicy = _originalDestinationPolicy = item.DestinationPolicy;
        _contentMode = _originalContentMode = item.ContentMode;
        _renderFormat = _originalRenderFormat = item.RenderFormat;
        // The row version is stored as a copy of the item's array, and Commit replaces it with the
        // version passed in after saving.
        RowVersion = item.RowVersion.ToArray();
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => IsDirty && !IsSaving && !HasConflict);
        CancelCommand = new RelayCommand(_ => Cancel(), _ => IsDirty && !IsSaving && !HasConflict);
    }

    public long AccountOperationSettingId { get; }
    public string OperationCode { get; }
    public byte[] RowVersion { get; private set; }

    public bool IsEnabled { get => _isEnabled; set { if (_isEnabled == value) return; _isEnabled = value; OnPropertyChanged(); MarkDirty(); } }
    public bool ShowBalance { get => _showBalance; set { if (_showBalance == value) return; _showBalance = value; OnPropertyChanged(); MarkDirty(); } }
    public byte PhoneSelectionMode { get => _phoneSelectionMode; set { if (_phoneSelectionMode == value) return; _phoneSelectionMode = value; OnPropertyChanged(); MarkDirty(); } }
    public byte DestinationPolicy { get => _destinationPolicy; set { if (_destinationPolicy == value) return; _destinationPolicy = value; OnPropertyChanged(); MarkDirty(); } }
    /// <summary>
    /// Changing the content mode can flip IsRenderFormatRelevant, so that property is notified as
    /// well; for example, switching from 0 to 2 makes it false.
    /// </summary>
    public byte ContentMode { get => _contentMode; set { if (_contentMode == value) return; _contentMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsRenderFormatRelevant)); MarkDirty(); } }
    public byte? RenderFormat { get => _renderFormat; set { if (_renderFormat == value) return; _renderFormat = value; OnPropertyChanged(); MarkDirty(); } }
    /// <summary>
    /// This is true for content modes 0 and 1; mode 2 does not use a render format.
    /// </summary>
    public bool IsRenderFormatRelevant => ContentMode is 0 or 1;
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Returns the first problem found, or null when the row is valid. For example, ContentMode 1
    /// with RenderFormat null fails the last check, while ContentMode 2 with RenderFormat null
    /// passes.
    /// </summary>
    public string? Validate()
    {
        if (PhoneSelectionMode > 2) return "سياسة الهواتف غير صالحة.";
        if (DestinationPolicy > 2) return "سياسة الوجهة غير صالحة.";
        if (ContentMode > 2) return "نوع المحتوى غير صالح.";
        if (IsRenderFormatRelevant && RenderFormat is not (1 or 2)) return "صيغة الملف يجب أن تكون PNG أو PDF.";
        return null;
    }

    private async Task SaveAsync()
    {
        IsSaving = true;
        // The finally block resets IsSaving even if the callback throws.
        try { await _save(this).ConfigureAwait(true); } finally { IsSaving = false; }
    }

    /// <summary>
    /// Copies the incoming version array and makes every current value the new baseline, so a later
    /// Cancel returns to the saved state rather than the loaded one.
    /// </summary>
    public void Commit(byte[] newRowVersion)
    {
        RowVersion = newRowVersion.ToArray();
        _originalEnabled = IsEnabled;
        _originalShowBalance = ShowBalance;
        _originalPhoneSelectionMode = PhoneSelectionMode;
        _originalDestinationPolicy = DestinationPolicy;
        _originalContentMode = ContentMode;
        _originalRenderFormat = RenderFormat;
        IsDirty = false;
        SetSaveSuccess("تم الحفظ");
    }

    private void Cancel()
    {
        // The fields are written directly so that MarkDirty is skipped; each property, including
        // the derived IsRenderFormatRelevant, is then notified by hand.
        _isEnabled = _originalEnabled; _showBalance = _originalShowBalance;
        _phoneSelectionMode = _originalPhoneSelectionMode; _destinationPolicy = _originalDestinationPolicy;
        _contentMode = _originalContentMode; _renderFormat = _originalRenderFormat;
        OnPropertyChanged(nameof(IsEnabled)); OnPropertyChanged(nameof(ShowBalance));
        OnPropertyChanged(nameof(PhoneSelectionMode)); OnPropertyChanged(nameof(DestinationPolicy));
        OnPropertyChanged(nameof(ContentMode)); OnPropertyChanged(nameof(RenderFormat)); OnPropertyChanged(nameof(IsRenderFormatRelevant));
        IsDirty = false; ClearSaveMessage();
    }

    /// <summary>
    /// Only Save and Cancel exist on this row; the null checks cover any call made before the
    /// constructor assigns them.
    /// </summary>
    protected override void RefreshCommands() { SaveCommand?.RaiseCanExecuteChanged(); CancelCommand?.RaiseCanExecuteChanged(); }
}
