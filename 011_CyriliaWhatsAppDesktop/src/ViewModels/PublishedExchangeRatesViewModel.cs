/*
 * Holds the state behind the published exchange rate page: it reads rates from the store, filters
 * them by search text, and lets the operator import, toggle, delete, export, or save rates typed
 * as a draft. Every store call goes through RunAsync, which lets only one operation run at a time
 * and turns failures into on-screen text. After each mutation, FinishAsync sets a message and
 * ReloadAsync reads the list again. ReloadAsync then restores the selection by id. A read
 * generation counter and the _current flag keep stale or unauthorized reads out and block mutation
 * until a fresh read has landed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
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
    /// <summary>
    /// Full result of the last accepted read; Rates is only the part of it that matches SearchText,
    /// and Summary, Export and CreateAsync's name lookup all use this full list.
    /// </summary>
    private IReadOnlyList<PublishedExchangeRateItem> _snapshot = Array.Empty<PublishedExchangeRateItem>();
    /// <summary>
    /// _editing is set by EditSelectedCommand and cleared by Reset, Read and a successful save;
    /// CreateAsync targets it only when the draft has exactly one line.
    /// </summary>
    private PublishedExchangeRateItem? _selected, _editing;
    /// <summary>
    /// _current is true only after a read was accepted and nothing since has cancelled, failed or
    /// revoked access; CanMutate requires it, so toggle and delete stay off until the list is
    /// fresh.
    /// </summary>
    private bool _busy, _loaded, _current;
    /// <summary>
    /// Incremented when authorization is lost, so a ReloadAsync that started earlier sees a
    /// different value and drops its result.
    /// </summary>
    private long _readGeneration;
    private string _search = "", _error = "", _notice = "", _draft = "";
    private string? _validation;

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
        // Each async command gets the policy, the operation and Denied for its own authorization
        // handling; the action runs through RunAsync, which checks authorization again.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(default), () => !IsBusy, _authorization, OperationalOperation.ManagePublishedExchangeRates, Denied);
        ImportCommand = new AsyncRelayCommand(() => ImportAsync(default), () => !IsBusy && _store is not null && _import is not null, _authorization, OperationalOperation.ManagePublishedExchangeRates, Denied);
        ToggleCommand = new AsyncRelayCommand(() => ToggleAsync(default), CanMutate, _authorization, OperationalOperation.ManagePublishedExchangeRates, Denied);
        DeleteCommand = new AsyncRelayCommand(() => DeleteAsync(default), CanMutate, _authorization, OperationalOperation.ManagePublishedExchangeRates, Denied);
        CreateCommand = new AsyncRelayCommand(() => CreateAsync(default), () => !IsBusy && _store is not null && !string.IsNullOrWhiteSpace(DraftText), _authorization, OperationalOperation.ManagePublishedExchangeRates, Denied);
        // Loads the selected rate into the draft as one "name;buy;sell" line and remembers it, so
        // saving a one-line draft updates that row even if the name was changed.
        EditSelectedCommand = new RelayCommand(_ => { DraftText = Line(SelectedRate!); _editing = SelectedRate; }, _ => SelectedRate is not null);
        TestCommand = new RelayCommand(_ => CheckDraft(true));
        ErrorCheckCommand = new LabeledCommand("فحص الأخطاء", new RelayCommand(_ => CheckDraft(false)));
        ResetCommand = new LabeledCommand("مسح المسودة", new RelayCommand(_ => { DraftText = ""; _editing = null; ValidationMessage = null; }));
        ExportCommand = new LabeledCommand("تصدير", new RelayCommand(_ => Export()));
        // Reads the stored list again and puts it in the draft, one "name;buy;sell" line per rate.
        ReadCommand = new LabeledCommand("قراءة الأسعار الحالية", new AsyncRelayCommand(() => RunAsync(OperationalOperation.ManagePublishedExchangeRates, async () =>
        {
            if (_store is null) return;
            await ReloadAsync(SelectedRate?.Id, default);
            DraftText = string.Join(Environment.NewLine, _snapshot.Select(Line));
            _editing = null;
        }), () => _store is not null, _authorization, OperationalOperation.ManagePublishedExchangeRates, Denied));
        // When access to published rates is withdrawn, the cached list is dropped and marked
        // unloaded; ApplySearch then empties Rates and clears the selection, and the generation
        // bump voids any read in flight.
        _authorization.Changed += (_, _) =>
        {
            if (_authorization.Authorize(OperationalOperation.ManagePublishedExchangeRates).Allowed) return;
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
    /// True only after a read, while idle, and when no row passes the filter, so the empty-state
    /// view doesn't flash during the first load.
    /// </summary>
    public bool IsEmpty => _loaded && !IsBusy && Rates.Count == 0;
    public bool HasSelection => SelectedRate is not null;
    public IReadOnlyList<PublishedExchangeRateItem> SelectedRows => SelectedRate is { } selected ? [selected] : [];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public AsyncRelayCommand ToggleCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }
    public RelayCommand EditSelectedCommand { get; }
    public RelayCommand TestCommand { get; }
    public LabeledCommand ErrorCheckCommand { get; }
    public LabeledCommand ResetCommand { get; }
    public LabeledCommand ExportCommand { get; }
    public LabeledCommand ReadCommand { get; }
    /// <summary>
    /// A notice from the last operation takes priority; with none, the count summary is shown.
    /// </summary>
    public string Status => string.IsNullOrEmpty(Notice) ? Summary : Notice;
    public string SelectionStatus => SelectedRate is { } rate ? $"{rate.StatusText} — شراء {Price(rate.BuyPrice)} — بيع {Price(rate.SellPrice)}" : "";
    public IReadOnlyList<KeyValuePair<string, string>> SelectedRateKeys => SelectedRate is { } rate
        ? [new("الاسم", rate.CurrencyName), new("الشراء", Price(rate.BuyPrice)), new("البيع", Price(rate.SellPrice)), new("الحالة", rate.StatusText)] : [];
    /// <summary>
    /// Rates typed or read for saving, one "name;buy;sell" line each; a blank price is stored empty.
    /// </summary>
    public string DraftText { get => _draft; set { _draft = value ?? ""; Notify(); Notify(nameof(CreateVisibility)); CreateCommand.RaiseCanExecuteChanged(); } }
    public string? ValidationMessage { get => _validation; private set { _validation = value; Notify(); Notify(nameof(ValidationVisibility)); } }
    public Visibility ValidationVisibility => string.IsNullOrEmpty(ValidationMessage) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CreateVisibility => string.IsNullOrWhiteSpace(DraftText) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Busy changes the CanExecute of all store commands, so each is asked to re-evaluate.
    /// </summary>
    public bool IsBusy { get => _busy; private set { _busy = value; Notify(); Notify(nameof(IsEmpty)); CommandsChanged(); } }
    public string ErrorMessage { get => _error; private set { _error = value; Notify(); } }
    public string Notice { get => _notice; private set { _notice = value; Notify(); Notify(nameof(Status)); } }
    /// <summary>
    /// Filtering runs on every change; the selection survives only if its row is still visible.
    /// </summary>
    public string SearchText { get => _search; set { _search = value; Notify(); ApplySearch(); } }
    public PublishedExchangeRateItem? SelectedRate
    {
        get => _selected;
        set { _selected = value; Notify(); Notify(nameof(ToggleText)); Notify(nameof(HasSelection)); Notify(nameof(SelectedRows)); Notify(nameof(SelectionStatus)); Notify(nameof(SelectedRateKeys)); EditSelectedCommand.RaiseCanExecuteChanged(); CommandsChanged(); }
    }
    public string ToggleText => SelectedRate?.IsEnabled != true ? "تفعيل المحدد" : "تعطيل المحدد";
    /// <summary>
    /// For example, 5 rates read, 3 matching the search, 2 of the 5 enabled, gives "عرض 3 من 5 —
    /// المفعّل للإرسال: 2"; the enabled count ignores the filter.
    /// </summary>
    public string Summary => $"عرض {Rates.Count} من {_snapshot.Count} — المفعّل للإرسال: {_snapshot.Count(x => x.IsEnabled)}";
    /// <summary>
    /// The selected row must still be visible in the filtered list, so a row hidden by search can't
    /// be toggled or deleted.
    /// </summary>
    private bool CanMutate() => !IsBusy && _current && _store is not null && SelectedRate is not null && Rates.Contains(SelectedRate);

    /// <summary>
    /// Only the first call reads; later calls return at once until authorization loss resets
    /// _loaded.
    /// </summary>
    public Task EnsureLoadedAsync(CancellationToken ct = default) => _loaded ? Task.CompletedTask : RefreshAsync(ct);
    public Task RefreshAsync(CancellationToken ct) => RunAsync(OperationalOperation.ManagePublishedExchangeRates, async () =>
    {
        if (_store is null) { ErrorMessage = "لم يتم إعداد قاعدة Cyrilia."; return; }
        await ReloadAsync(null, ct);
    });
    public Task ImportAsync(CancellationToken ct) => RunAsync(OperationalOperation.ManagePublishedExchangeRates, async () =>
    {
        if (_store is null || _import is null) return;
        var import = await _import.ShowAsync();
        // The import dialog may stay open while permissions change, so access is checked again
        // before anything is written.
        if (import is null || !Allowed(OperationalOperation.ManagePublishedExchangeRates)) return;
        import.Validate();
        var result = await _store.ImportAsync(import, _operator, ct);
        await FinishAsync(result, "تم استيراد السعر وتفعيله للإرسال.", ct);
    });
    public Task ToggleAsync(CancellationToken ct)
    {
        // The selected row is captured before the async run, so its Id and RowVersion are the ones
        // sent even if the selection changes while waiting.
        if (!CanMutate()) return Task.CompletedTask;
        var selected = SelectedRate!;
        return RunAsync(OperationalOperation.ManagePublishedExchangeRates, async () =>
        {
            var result = await _store!.SetEnabledAsync(selected.Id, selected.RowVersion, !selected.IsEnabled, _operator, ct);
            // The message is picked from the state before the toggle: an enabled row was just
            // disabled.
            await FinishAsync(result, selected.IsEnabled ? "تم تعطيل السعر للرسائل الجديدة." : "تم تفعيل السعر للإرسال.", ct);
        });
    }
    public Task DeleteAsync(CancellationToken ct)
    {
        if (!CanMutate()) return Task.CompletedTask;
        var selected = SelectedRate!;
        return RunAsync(OperationalOperation.ManagePublishedExchangeRates, async () =>
        {
            if (!await _dialogs.ConfirmAsync("حذف سعر الصرف", $"حذف «{selected.CurrencyName}» من أسعار Cyrilia؟ لن يُستخدم في الرسائل الجديدة. تبقى بيانات النظام المالي والرسائل المجهّزة سابقًا كما هي.")) return;
            // Authorization is checked again after the confirmation dialog, which may have waited
            // on the operator.
            if (!Allowed(OperationalOperation.ManagePublishedExchangeRates)) return;
            var result = await _store!.DeleteAsync(selected.Id, selected.RowVersion, _operator, ct);
            await FinishAsync(result, "تم حذف السعر.", ct);
        });
    }
    /// <summary>
    /// Saves each draft line in order and stops at the first refused one; the list is then reread.
    /// A one-line draft begun with Edit updates the edited rate, a line naming a loaded rate updates
    /// that rate (unchanged ones are skipped), and any other line is imported as a new rate.
    /// </summary>
    public Task CreateAsync(CancellationToken ct) => RunAsync(OperationalOperation.ManagePublishedExchangeRates, async () =>
    {
        if (_store is null) return;
        PublishedExchangeRateMutation? result = null;
        var rates = ParseDraft();
        foreach (var rate in rates)
        {
            // Example: a three-line draft after Edit ignores _editing, and each line is matched by
            // exact name in the full snapshot; with a one-line draft after Edit, the edited row is
            // the target even if the name differs.
            var target = _editing is { } edited && rates.Count == 1 ? edited : _snapshot.FirstOrDefault(x => x.CurrencyName == rate.CurrencyName);
            // Lines identical to their target in name and both prices cause no store call.
            if (target is not null && target.CurrencyName == rate.CurrencyName && target.BuyPrice == rate.BuyPrice && target.SellPrice == rate.SellPrice) continue;
            result = target is null ? await _store.ImportAsync(rate, _operator, ct)
                : await _store.UpdateAsync(target.Id, target.RowVersion, rate, _operator, ct);
            // Lines saved before a refused one stay saved; the remaining lines are not attempted.
            if (!result.Succeeded) break;
        }
        // Null means every line was unchanged or the draft was empty, so there is no notice and no
        // reload.
        if (result is null) return;
        // On a refusal the draft is kept, so the operator can correct it and save again.
        if (result.Succeeded) { DraftText = ""; _editing = null; }
        await FinishAsync(result, "تم حفظ الأسعار وتفعيلها للإرسال.", ct);
    });
    private void CheckDraft(bool showLines)
    {
        try
        {
            var rates = ParseDraft();
            // Three outcomes: an empty draft, a per-rate preview for Test, or only a count for the
            // error check.
            ValidationMessage = rates.Count == 0 ? "لا توجد أسعار في المسودة."
                : showLines ? string.Join(Environment.NewLine, rates.Select(rate => $"{rate.CurrencyName}: شراء {Price(rate.BuyPrice)} — بيع {Price(rate.SellPrice)}"))
                : $"لا أخطاء في {rates.Count} سعر.";
        }
        catch (PublishedRateValidationException ex) { ValidationMessage = ex.Message; }
    }
    private List<ImportPublishedExchangeRate> ParseDraft()
    {
        var rates = new List<ImportPublishedExchangeRate>();
        // TrimEntries also strips the '\r' of Windows line breaks, and blank lines are dropped.
        foreach (var line in DraftText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(';');
            // The first field is the name; missing price fields become null and fields after the
            // third are ignored, so "USD;1.5" gives buy 1.5 and no sell price.
            var rate = new ImportPublishedExchangeRate(parts[0], ParsePrice(parts, 1), ParsePrice(parts, 2));
            // Any line that fails validation stops the whole parse, so nothing is saved from a
            // draft with one bad line.
            rate.Validate();
            rates.Add(rate);
        }
        return rates;
    }
    /// <summary>
    /// Invariant culture with NumberStyles.Number: "1,250.50" parses as 1250.50 and a comma is
    /// never a decimal mark; blank gives null, anything else unparsable throws with the offending
    /// text.
    /// </summary>
    private static decimal? ParsePrice(string[] parts, int index) =>
        parts.Length <= index || string.IsNullOrWhiteSpace(parts[index]) ? null
        : decimal.TryParse(parts[index].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value
        : throw new PublishedRateValidationException($"السعر «{parts[index].Trim()}» غير صالح.");
    /// <summary>
    /// A missing price becomes an empty field, for example "EUR;1.1;", which ParsePrice reads back
    /// as null, so draft lines round-trip.
    /// </summary>
    private static string Line(PublishedExchangeRateItem rate) => string.Join(";", rate.CurrencyName, rate.BuyPrice?.ToString(CultureInfo.InvariantCulture), rate.SellPrice?.ToString(CultureInfo.InvariantCulture));
    private static string Price(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "—";
    private void Export()
    {
        // The export writes every rate in the full snapshot, not only the filtered rows, in the
        // same name;buy;sell line format as the draft.
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "published-rates.csv" };
        if (dialog.ShowDialog() != true) return;
        try { File.WriteAllLines(dialog.FileName, _snapshot.Select(Line), Encoding.UTF8); Notice = "تم تصدير الأسعار."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorMessage = "تعذر حفظ ملف التصدير."; }
    }
    private async Task FinishAsync(PublishedExchangeRateMutation result, string success, CancellationToken ct)
    {
        // Only RATE_ALREADY_EXISTS has its own text; every other refused code is reported as a
        // concurrent change or deletion.
        if (!result.Succeeded)
            ErrorMessage = result.ErrorCode == "RATE_ALREADY_EXISTS" ? "يوجد سعر بهذا الاسم بالفعل؛ لم تتم إضافته أو تغيير حالته." : "تغيّر السجل أو حُذف من نافذة أخرى. تم تحديث القائمة؛ أعد اختيار السجل.";
        else Notice = success;
        // The list is reread in both cases; only success reselects the affected row by its
        // returned Id.
        await ReloadAsync(result.Succeeded ? result.Id : null, ct);
    }
    private async Task ReloadAsync(long? selectId, CancellationToken ct)
    {
        // The generation is captured before the await; _current stays false until this read is
        // accepted.
        var generation = _readGeneration;
        _current = false;
        var read = await _store!.ReadAsync(ct);
        // A cancellation that arrives after the read still throws, so RunAsync marks the state not
        // current instead of applying the result.
        ct.ThrowIfCancellationRequested();
        if (generation != _readGeneration || !Allowed(OperationalOperation.ManagePublishedExchangeRates)) return;
        _snapshot = read; _loaded = true; _current = true;
        ApplySearch();
        // If the requested id is absent or filtered out, the selection becomes null.
        SelectedRate = Rates.FirstOrDefault(x => x.Id == selectId);
    }

    /// <summary>Runs a published-rate operation under one UI mutation gate and converts failures to redacted retry-oriented text.</summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "This is the outermost service/store failure boundary for an async UI command; exception details are redacted and the displayed message instructs the operator to verify current state.")]
    private async Task RunAsync(OperationalOperation operation, Func<Task> action)
    {
        // An operation started while another runs is ignored silently, not queued.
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
    /// <summary>
    /// Returns the decision and, on denial, also shows its text in ErrorMessage.
    /// </summary>
    private bool Allowed(OperationalOperation operation)
    {
        var decision = _authorization.Authorize(operation);
        if (decision.Allowed) return true;
        Denied(decision);
        return false;
    }
    private void Denied(OperationalAuthorizationDecision decision) => ErrorMessage = decision.ToDisplayText();
    /// <summary>
    /// The selected id is kept across the rebuild; matching is a trimmed, case-insensitive
    /// substring test on the currency name.
    /// </summary>
    private void ApplySearch()
    {
        var id = SelectedRate?.Id;
        Rates.Clear();
        foreach (var row in _snapshot)
            if (string.IsNullOrWhiteSpace(SearchText) || row.CurrencyName.IndexOf(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) Rates.Add(row);
        SelectedRate = Rates.FirstOrDefault(x => x.Id == id);
        Notify(nameof(Summary)); Notify(nameof(Status)); Notify(nameof(IsEmpty)); Notify(nameof(HasLoaded));
    }
    /// <summary>
    /// These are the commands whose CanExecute reads IsBusy or SelectedRate.
    /// </summary>
    private void CommandsChanged() { RefreshCommand.RaiseCanExecuteChanged(); ImportCommand.RaiseCanExecuteChanged(); ToggleCommand.RaiseCanExecuteChanged(); DeleteCommand.RaiseCanExecuteChanged(); CreateCommand?.RaiseCanExecuteChanged(); }
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
