/*
 * Lets an operator list, filter, import, enable or disable, and delete published exchange rates
 * from a store, with each action gated by an authorization policy. Every action goes through
 * RunAsync, which checks permission, sets IsBusy, clears old messages and turns exceptions into
 * ErrorMessage. Mutations end in FinishAsync, which reports the outcome and then calls
 * ReloadAsync. ReloadAsync replaces the full snapshot and rebuilds the filtered Rates list through
 * ApplySearch. The _current flag marks the snapshot as confirmed fresh; toggle and delete need it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class PublishedExchangeRatesViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Both may be null: refresh then shows an error, and import and all mutations stay disabled.
    /// </summary>
    private readonly IPublishedExchangeRateManagementStore? _store;
    private readonly IPublishedExchangeRateImportDialog? _import;
    private readonly IUserDialogService _dialogs;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly ILogger<PublishedExchangeRatesViewModel> _logger;
    private readonly string _operator;
    /// <summary>
    /// Full list from the last read; Rates holds only the part of it that matches the search text.
    /// </summary>
    private IReadOnlyList<PublishedExchangeRateItem> _snapshot = Array.Empty<PublishedExchangeRateItem>();
    private PublishedExchangeRateItem? _selected;
    /// <summary>
    /// _loaded means a read has succeeded at least once; _current means the snapshot is up to date
    /// and safe to mutate from.
    /// </summary>
    private bool _busy, _loaded, _current;
    private string? _search, _error, _notice;

    public ObservableCollection<PublishedExchangeRateItem> Rates { get; } = new();

    public PublishedExchangeRatesViewModel(IPublishedExchangeRateManagementStore? store = null, IPublishedExchangeRateImportDialog? import = null, IUserDialogService? dialogs = null, string operatorName = "Operator", ILogger<PublishedExchangeRatesViewModel>? logger = null, IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _import = import;
        _dialogs = dialogs ?? NullUserDialogService.Instance;
        _operator = operatorName;
        _logger = logger ?? NullLogger<PublishedExchangeRatesViewModel>.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // Refresh needs only the render permission, while import, toggle and delete need the
        // manage permission.
        RefreshCommand = new(() => RefreshAsync(default), () => !IsBusy, _authorization, OperationalOperation.RenderPublishedRates, Denied);
        ImportCommand = new(() => ImportAsync(default), () => !IsBusy && _store is not null && _import is not null, _authorization, OperationalOperation.ManagePublishedRates, Denied);
        ToggleCommand = new(() => ToggleAsync(default), CanMutate, _authorization, OperationalOperation.ManagePublishedRates, Denied);
        DeleteCommand = new(() => DeleteAsync(default), CanMutate, _authorization, OperationalOperation.ManagePublishedRates, Denied);
        // If render permission is lost, the cached rates and flags are dropped so no rates stay
        // visible and mutations stay blocked.
        _authorization.Changed += (_, _) => { if (!_authorization.Authorize(OperationalOperation.RenderPublishedRates).Allowed) { _snapshot = Array.Empty<PublishedExchangeRateItem>(); _loaded = _current = false; ApplySearch(); } };
    }

    /// <summary>
    /// Every command's can-execute depends on IsBusy, so all four are re-evaluated on each change.
    /// </summary>
    public bool IsBusy { get => _busy; private set { _busy = value; Notify(); CommandsChanged(); } }
    public string? ErrorMessage { get => _error; private set { _error = value; Notify(); } }
    public string? Notice { get => _notice; private set { _notice = value; Notify(); } }
    public string? SearchText { get => _search; set { _search = value; Notify(); ApplySearch(); } }
    public PublishedExchangeRateItem? SelectedRate { get => _selected; set { _selected = value; Notify(); Notify(nameof(ToggleText)); CommandsChanged(); } }
    public string ToggleText => SelectedRate?.IsEnabled == true ? "تعطيل المحدد" : "تفعيل المحدد";
    /// <summary>
    /// Both totals use the full snapshot. For example, 3 of 10 rows shown with 4 enabled overall
    /// gives counts 3, 10 and 4.
    /// </summary>
    public string Summary => $"عرض {Rates.Count} من {_snapshot.Count} — المفعّل للإرسال: {_snapshot.Count(x => x.IsEnabled)}";
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public AsyncRelayCommand ToggleCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Rates.Contains stops mutating a row hidden by the filter, and _current blocks actions on row
    /// versions that may be stale.
    /// </summary>
    private bool CanMutate() => !IsBusy && _current && _store is not null && SelectedRate is not null && Rates.Contains(SelectedRate);
    /// <summary>
    /// _loaded is set only by a successful read, so after a failed first load this tries again.
    /// </summary>
    public Task EnsureLoadedAsync(CancellationToken ct) => _loaded ? Task.CompletedTask : RefreshAsync(ct);
    public Task RefreshAsync(CancellationToken ct) => RunAsync(OperationalOperation.RenderPublishedRates, async () =>
    {
        if (_store is null) { ErrorMessage = "لم يتم إعداد قاعدة Cyrilia."; return; }
        await ReloadAsync(null, ct);
    });
    public Task ImportAsync(CancellationToken ct) => RunAsync(OperationalOperation.ManagePublishedRates, async () =>
    {
        if (_store is null || _import is null) return;
        // A null draft means the dialog was cancelled; permission is checked again because it may
        // change while the dialog is open.
        var draft = await _import.ShowAsync(); if (draft is null || !Allowed(OperationalOperation.ManagePublishedRates)) return;
        // A validation exception here skips the store call, and RunAsync shows its message without
        // a reload.
        draft.Validate();
        await FinishAsync(await _store.ImportAsync(draft, _operator, ct), "تم استيراد السعر وتفعيله للإرسال.", ct);
    });
    public Task ToggleAsync(CancellationToken ct) => CanMutate() ? RunAsync(OperationalOperation.ManagePublishedRates, async () =>
    {
        var selected = SelectedRate!;
        // RowVersion lets the store refuse a row changed elsewhere. The success text depends on
        // the state before the toggle.
        await FinishAsync(await _store!.SetEnabledAsync(selected.Id, selected.RowVersion, !selected.IsEnabled, _operator, ct), selected.IsEnabled ? "تم تعطيل السعر للرسائل الجديدة." : "تم تفعيل السعر للإرسال.", ct);
    }) : Task.CompletedTask;
    public Task DeleteAsync(CancellationToken ct) => CanMutate() ? RunAsync(OperationalOperation.ManagePublishedRates, async () =>
    {
        var selected = SelectedRate!;
        // Declining the confirmation ends the operation with no message and no reload.
        if (!await _dialogs.ConfirmAsync("حذف سعر الصرف", $"حذف «{selected.CurrencyName}» من أسعار Cyrilia؟ لن يُستخدم في الرسائل الجديدة. تبقى بيانات النظام المالي والرسائل المجهّزة سابقًا كما هي.")) return;
        if (!Allowed(OperationalOperation.ManagePublishedRates)) return;
        await FinishAsync(await _store!.DeleteAsync(selected.Id, selected.RowVersion, _operator, ct), "تم حذف السعر.", ct);
    }) : Task.CompletedTask;

    private async Task FinishAsync(PublishedExchangeRateMutation result, string success, CancellationToken ct)
    {
        // Any error code other than a duplicate name is shown as a concurrent change. The list
        // reloads either way; on failure selectId is null, so the selection is cleared.
        if (!result.Succeeded) ErrorMessage = result.ErrorCode == "RATE_ALREADY_EXISTS" ? "يوجد سعر بهذا الاسم بالفعل؛ لم تتم إضافته أو تغيير حالته." : "تغيّر السجل أو حُذف من نافذة أخرى. تم تحديث القائمة؛ أعد اختيار السجل.";
        else Notice = success;
        await ReloadAsync((result.Succeeded ? result.Id : null), ct);
    }

    private async Task ReloadAsync(long? selectId, CancellationToken ct)
    {
        // _current is cleared before the read so mutations stay blocked meanwhile. If render
        // permission was revoked during the read, the result is discarded and _current stays
        // false.
        _current = false; var loaded = await _store!.ReadAsync(ct); ct.ThrowIfCancellationRequested(); if (!Allowed(OperationalOperation.RenderPublishedRates)) return;
        _snapshot = loaded; _loaded = _current = true; ApplySearch(); SelectedRate = Rates.FirstOrDefault(x => x.Id == selectId);
    }

    private async Task RunAsync(OperationalOperation operation, Func<Task> action)
    {
        // A call made while busy returns silently; a denied call sets ErrorMessage through
        // Allowed.
        if (!Allowed(operation) || IsBusy) return;
        IsBusy = true; ErrorMessage = null; Notice = null;
        try { await action(); }
        catch (OperationCanceledException) { _current = false; }
        catch (PublishedRateValidationException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex) { _current = false; ErrorMessage = DesktopUiFailureReporter.Capture(_logger, new InvalidOperationException("Published rate operation failed (" + ex.GetType().Name + ")."), "ManagePublishedRates", "PUBLISHED_RATES_FAILED", "تعذر إكمال العملية أو التأكد من نتيجتها.", "حدّث القائمة للتحقق من الحالة قبل إعادة المحاولة.").DisplayText; }
        finally { IsBusy = false; }
    }
    private bool Allowed(OperationalOperation operation) { var decision = _authorization.Authorize(operation); if (decision.Allowed) return true; Denied(decision); return false; }
    private void Denied(OperationalAuthorizationDecision decision) => ErrorMessage = decision.ToDisplayText();
    private void ApplySearch()
    {
        // The selected id is captured before clearing so the selection can be restored by id. The
        // match is a trimmed, case-insensitive substring: "  usd " matches "USD Dollar", and blank
        // text shows every row.
        var id = SelectedRate?.Id; Rates.Clear();
        foreach (var item in _snapshot) if (string.IsNullOrWhiteSpace(SearchText) || item.CurrencyName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)) Rates.Add(item);
        // A selection filtered out becomes null, which disables toggle and delete.
        SelectedRate = Rates.FirstOrDefault(x => x.Id == id); Notify(nameof(Summary));
    }
    private void CommandsChanged() { RefreshCommand.RaiseCanExecuteChanged(); ImportCommand.RaiseCanExecuteChanged(); ToggleCommand.RaiseCanExecuteChanged(); DeleteCommand.RaiseCanExecuteChanged(); }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling property.
    /// </summary>
    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
