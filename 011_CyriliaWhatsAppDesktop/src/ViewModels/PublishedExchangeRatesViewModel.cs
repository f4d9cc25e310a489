using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

[ExcludeFromCodeCoverage(Justification = "WPF view state composition is covered by command-level XAML-free tests and product-level service/store tests.")]
public sealed class PublishedExchangeRatesViewModel : INotifyPropertyChanged
{
    private readonly IPublishedExchangeRateManagementStore? _store;
    private readonly IPublishedExchangeRateImportDialog? _import;
    private readonly IUserDialogService _dialogs;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly ILogger<PublishedExchangeRatesViewModel> _logger;
    private readonly string _operator;
    private IReadOnlyList<PublishedExchangeRateItem> _snapshot = Array.Empty<PublishedExchangeRateItem>();
    private PublishedExchangeRateItem? _selected;
    private bool _busy, _loaded, _current;
    private long _readGeneration;
    private string _search = "", _error = "", _notice = "";

    /// <summary>Creates published-rate management state; missing collaborators fall back to null UI dialogs, a null logger and permissive authorization.</summary>
    [SuppressMessage("Security", "CA2000:Dispose objects before losing scope", Justification = "The asynchronous commands are owned by the single dialog/page instance so existing in-flight work can finish without being disposed under the command event handler.")]
    public PublishedExchangeRatesViewModel(
        IPublishedExchangeRateManagementStore? store = null,
        IPublishedExchangeRateImportDialog? import = null,
        IUserDialogService? dialogs = null,
        string operatorName = "Operator",
        ILogger<PublishedExchangeRatesViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _import = import;
        _dialogs = dialogs ?? NullUserDialogService.Instance;
        _operator = operatorName;
        _logger = logger ?? NullLogger<PublishedExchangeRatesViewModel>.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(default), () => !IsBusy, _authorization, OperationalOperation.ReadPublishedRates, Denied);
        ImportCommand = new AsyncRelayCommand(() => ImportAsync(default), () => !IsBusy && _store is not null && _import is not null, _authorization, OperationalOperation.MutatePublishedRates, Denied);
        ToggleCommand = new AsyncRelayCommand(() => ToggleAsync(default), CanMutate, _authorization, OperationalOperation.MutatePublishedRates, Denied);
        DeleteCommand = new AsyncRelayCommand(() => DeleteAsync(default), CanMutate, _authorization, OperationalOperation.MutatePublishedRates, Denied);
        // When read permission is revoked, this drops the loaded rows and bumps the read
        // generation, so a read already in flight is discarded instead of refilling the list.
        _authorization.Changed += (_, _) =>
        {
            if (_authorization.Authorize(OperationalOperation.ReadPublishedRates).Allowed) return;
            _readGeneration++;
            _snapshot = Array.Empty<PublishedExchangeRateItem>();
            _loaded = false;
            _current = false;
            ApplySearch();
        };
    }
    public ObservableCollection<PublishedExchangeRateItem> Rates { get; } = new();
    public bool HasLoaded => _loaded;
    /// <summary>
    /// Empty is reported only after a completed load, so a list that has never been read does not
    /// look empty.
    /// </summary>
    public bool IsEmpty => _loaded && !IsBusy && Rates.Count == 0;
    public bool HasSelection => SelectedRate is not null;
    public IReadOnlyList<PublishedExchangeRateItem> SelectedRows => SelectedRate is { } selected ? [selected] : [];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public AsyncRelayCommand ToggleCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public bool IsBusy { get => _busy; private set { _busy = value; Notify(); Notify(nameof(IsEmpty)); CommandsChanged(); } }
    public string ErrorMessage { get => _error; private set { _error = value; Notify(); } }
    public string Notice { get => _notice; private set { _notice = value; Notify(); } }
    public string SearchText { get => _search; set { _search = value; Notify(); ApplySearch(); } }
    public PublishedExchangeRateItem? SelectedRate
    {
        get => _selected;
        set { _selected = value; Notify(); Notify(nameof(ToggleText)); Notify(nameof(HasSelection)); Notify(nameof(SelectedRows)); CommandsChanged(); }
    }
    public string ToggleText => SelectedRate?.IsEnabled != true ? "تفعيل المحدد" : "تعطيل المحدد";
    /// <summary>
    /// The first count is the filtered rows and the second is all loaded rows. For example, 3 shown
    /// of 10 loaded, with the enabled count taken over all 10.
    /// </summary>
    public string Summary => $"عرض {Rates.Count} من {_snapshot.Count} — المفعّل للإرسال: {_snapshot.Count(x => x.IsEnabled)}";
    /// <summary>
    /// Mutations require a list that is current: not mid-reload, not after a cancel or failure. The
    /// selected row must also still be visible under the active search.
    /// </summary>
    private bool CanMutate() => !IsBusy && _current && _store is not null && SelectedRate is not null && Rates.Contains(SelectedRate);

    /// <summary>
    /// A second call after any completed load does nothing; use RefreshAsync to force a reread.
    /// </summary>
    public Task EnsureLoadedAsync(CancellationToken ct) => _loaded ? Task.CompletedTask : RefreshAsync(ct);
    public Task RefreshAsync(CancellationToken ct) => RunAsync(OperationalOperation.ReadPublishedRates, async () =>
    {
        if (_store is null) { ErrorMessage = "لم يتم إعداد قاعدة Cyrilia."; return; }
        await ReloadAsync(null, ct);
    });
    public Task ImportAsync(CancellationToken ct) => RunAsync(OperationalOperation.MutatePublishedRates, async () =>
    {
        if (_store is null || _import is null) return;
        var import = await _import.ShowAsync();
        // Authorization is checked again after the dialog closes, because permissions can change
        // while it is open.
        if (import is null || !Allowed(OperationalOperation.MutatePublishedRates)) return;
        import.Validate();
        var result = await _store.ImportAsync(import, _operator, ct);
        await FinishAsync(result, "تم استيراد السعر وتفعيله للإرسال.", ct);
    });
    public Task ToggleAsync(CancellationToken ct)
    {
        if (!CanMutate()) return Task.CompletedTask;
        // The row is captured now, so the mutation uses this row's Id and RowVersion even if the
        // selection changes while awaiting.
        var selected = SelectedRate!;
        return RunAsync(OperationalOperation.MutatePublishedRates, async () =>
        {
            // RowVersion lets the store reject the change if the row was edited or deleted
            // elsewhere since it was read.
            var result = await _store!.SetEnabledAsync(selected.Id, selected.RowVersion, !selected.IsEnabled, _operator, ct);
            await FinishAsync(result, selected.IsEnabled ? "تم تعطيل السعر للرسائل الجديدة." : "تم تفعيل السعر للإرسال.", ct);
        });
    }
    public Task DeleteAsync(CancellationToken ct)
    {
        if (!CanMutate()) return Task.CompletedTask;
        var selected = SelectedRate!;
        return RunAsync(OperationalOperation.MutatePublishedRates, async () =>
        {
            if (!await _dialogs.ConfirmAsync("حذف سعر الصرف", $"حذف «{selected.CurrencyName}» من أسعار Cyrilia؟ لن يُستخدم في الرسائل الجديدة. تبقى بيانات النظام المالي والرسائل المجهّزة سابقًا كما هي.")) return;
            // Authorization is checked again after confirmation, because permissions can change
            // while the dialog waits.
            if (!Allowed(OperationalOperation.MutatePublishedRates)) return;
            var result = await _store!.DeleteAsync(selected.Id, selected.RowVersion, _operator, ct);
            await FinishAsync(result, "تم حذف السعر.", ct);
        });
    }
    private async Task FinishAsync(PublishedExchangeRateMutation result, string success, CancellationToken ct)
    {
        // Only RATE_ALREADY_EXISTS gets its own text; every other failure code is reported as a
        // concurrent change or delete.
        if (!result.Succeeded)
            ErrorMessage = result.ErrorCode == "RATE_ALREADY_EXISTS" ? "يوجد سعر بهذا الاسم بالفعل؛ لم تتم إضافته أو تغيير حالته." : "تغيّر السجل أو حُذف من نافذة أخرى. تم تحديث القائمة؛ أعد اختيار السجل.";
        else Notice = success;
        // The list is reloaded whether the mutation succeeded or failed. A failure passes no Id,
        // so the selection is cleared and the operator must pick the row again.
        await ReloadAsync(result.Succeeded ? result.Id : null, ct);
    }
    private async Task ReloadAsync(long? selectId, CancellationToken ct)
    {
        // The generation is captured before reading, so the result is dropped if authorization was
        // revoked meanwhile. _current stays false until the new snapshot is applied, which blocks
        // mutations.
        var generation = _readGeneration;
        _current = false;
        var read = await _store!.ReadAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (generation != _readGeneration || !Allowed(OperationalOperation.ReadPublishedRates)) return;
        _snapshot = read; _loaded = true; _current = true;
        ApplySearch();
        // A null selectId matches no row, which leaves nothing selected.
        SelectedRate = Rates.FirstOrDefault(x => x.Id == selectId);
    }

    /// <summary>Runs a published-rate operation under one UI mutation gate and converts failures to redacted retry-oriented text.</summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "This is the outermost service/store failure boundary for an async UI command; exception details are redacted and the displayed message instructs the operator to verify current state.")]
    private async Task RunAsync(OperationalOperation operation, Func<Task> action)
    {
        // A call made while another operation runs is dropped without a message; there is no
        // queue.
        if (!Allowed(operation) || IsBusy) return;
        IsBusy = true; ErrorMessage = null; Notice = null;
        try { await action(); }
        catch (OperationCanceledException) { _current = false; }
        catch (PublishedRateValidationException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex)
        {
            _current = false;
            // Store failures can originate from a final-commit edge. Never expose the exception summary to the operator; keep only its redacted type.
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, new InvalidOperationException($"Published rate operation failed ({ex.GetType().Name})."), "ManagePublishedRates", "PUBLISHED_RATES_FAILED", "تعذر إكمال العملية أو التأكد من نتيجتها.", "حدّث القائمة للتحقق من الحالة قبل إعادة المحاولة.").DisplayText;
        }
        finally { IsBusy = false; }
    }
    private bool Allowed(OperationalOperation operation)
    {
        var decision = _authorization.Authorize(operation);
        if (decision.Allowed) return true;
        Denied(decision);
        return false;
    }
    private void Denied(OperationalAuthorizationDecision decision) => ErrorMessage = decision.ToDisplayText();
    private void ApplySearch()
    {
        // Selection is kept by Id across refiltering. If the row is filtered out, the selection is
        // cleared.
        var id = SelectedRate?.Id;
        Rates.Clear();
        foreach (var row in _snapshot)
            if (string.IsNullOrWhiteSpace(SearchText) || row.CurrencyName.IndexOf(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) Rates.Add(row);
        SelectedRate = Rates.FirstOrDefault(x => x.Id == id);
        Notify(nameof(Summary)); Notify(nameof(IsEmpty)); Notify(nameof(HasLoaded));
    }
    private void CommandsChanged() { RefreshCommand.RaiseCanExecuteChanged(); ImportCommand.RaiseCanExecuteChanged(); ToggleCommand.RaiseCanExecuteChanged(); DeleteCommand.RaiseCanExecuteChanged(); }
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
