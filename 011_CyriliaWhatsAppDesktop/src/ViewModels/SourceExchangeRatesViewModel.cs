/*
 * Backs the import window that lists rates read from the source system and lets the user choose
 * one to publish. RefreshAsync fills SourceRates after checking that a reader exists and that
 * viewing is authorized, and EnsureLoadedAsync calls it until one load succeeds. Picking a row
 * sets the import name from that rate, and a single flag decides whether the buy and sell prices
 * travel with it. The preview rows, the summary and the Can* flags are all recomputed from these
 * choices. CreateImport builds and validates the import but stores nothing, and cancel only raises
 * an event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Source-system rates for the import window: pick one, name it, and hand back the rate to publish.
/// Nothing is written here; the published-rates model imports what CreateImport returns.
/// </summary>
public sealed class SourceExchangeRatesViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The reader may be null, and RefreshAsync then reports a configuration message and loads
    /// nothing.
    /// </summary>
    private readonly ISourceExchangeRateReader? _reader;
    private readonly ILogger<SourceExchangeRatesViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private SourceExchangeRateRow? _selected;
    private string _name = "";
    private string? _error;
    /// <summary>
    /// _ignoreValues is the one flag behind both RetainSelectedValues and IgnoreSelectedValues, and
    /// _loaded turns EnsureLoadedAsync into a one-time load.
    /// </summary>
    private bool _busy, _loaded, _ignoreValues;

    public SourceExchangeRatesViewModel(ISourceExchangeRateReader? reader, ILogger<SourceExchangeRatesViewModel> logger, IOperationalAuthorizationPolicy authorization)
    {
        _reader = reader; _logger = logger; _authorization = authorization;
        // Cancel only raises CancelRequested; acting on it is left to the listeners.
        CancelCommand = new RelayCommand(_ => CancelRequested?.Invoke(this, EventArgs.Empty));
    }

    public ObservableCollection<SourceExchangeRateRow> SourceRates { get; } = [];
    public RelayCommand CancelCommand { get; }
    public event EventHandler? CancelRequested;
    public bool IsBusy { get => _busy; private set { _busy = value; Notify(); } }
    public string? ImportError { get => _error; private set { _error = value; Notify(); } }
    public SourceExchangeRateRow? SelectedSourceRate
    {
        get => _selected;
        // Selecting a row overwrites any typed name with the name derived from the rate, while
        // clearing the selection keeps the current name. Notify(null) refreshes every binding
        // because most properties are derived.
        set { _selected = value; if (value is not null) _name = ImportPublishedExchangeRate.FromSource(value.Rate).CurrencyName; Notify(null); }
    }
    /// <summary>
    /// Null becomes an empty string, which CanPreviewImport treats as blank.
    /// </summary>
    public string ImportName { get => _name; set { _name = value ?? ""; Notify(null); } }
    /// <summary>
    /// These are inverse views of one flag, so setting RetainSelectedValues to false is the same as
    /// setting IgnoreSelectedValues to true.
    /// </summary>
    public bool RetainSelectedValues { get => !_ignoreValues; set { _ignoreValues = !value; Notify(null); } }
    public bool IgnoreSelectedValues { get => _ignoreValues; set { _ignoreValues = value; Notify(null); } }
    public string KeepLabel => "مع سعري الشراء والبيع";
    public string RetainAllLabel => "الاسم فقط دون الأسعار";
    public string BackLabel => "رجوع";
    public string NextLabel => "التالي";
    public string ImportConfirmLabel => "استيراد وتفعيل";
    public bool CanPreviewImport => !IsBusy && SelectedSourceRate is not null && !string.IsNullOrWhiteSpace(ImportName);
    /// <summary>
    /// Authorization is asked on every read and gates only the import; a preview needs just a row
    /// and a non-blank name.
    /// </summary>
    public bool CanImport => CanPreviewImport && _authorization.Authorize(OperationalOperation.ManagePublishedExchangeRates).Allowed;
    public string ImportResultSummary => SelectedSourceRate is { } row ? $"سيُضاف «{ImportName}» من {row.Provider} ({row.Currency}) إلى الأسعار المنشورة ويُفعّل للإرسال." : "";
    /// <summary>
    /// For example, with values ignored, the buy and sell rows show a dash because Buy and Sell are
    /// null.
    /// </summary>
    public IReadOnlyList<SourceRateImportRow> ImportRows => SelectedSourceRate is null ? [] :
        [new("الاسم: " + ImportName), new("الشراء: " + Price(Buy)), new("البيع: " + Price(Sell))];
    /// <summary>
    /// These are null when values are ignored, so the import then carries only the name.
    /// </summary>
    private decimal? Buy => _ignoreValues ? null : SelectedSourceRate?.Rate.BuyPrice;
    private decimal? Sell => _ignoreValues ? null : SelectedSourceRate?.Rate.SellPrice;

    public Task EnsureLoadedAsync(CancellationToken ct) => _loaded ? Task.CompletedTask : RefreshAsync(ct);

    public async Task RefreshAsync(CancellationToken ct)
    {
        // A refresh started while another runs returns at once.
        if (IsBusy) return;
        // These checks run before IsBusy is set, so a missing reader or a denial reports a message
        // without any busy toggle.
        if (_reader is null) { ImportError = "قاعدة بيانات Exchange غير مهيأة (CYRILIA_EXCHANGE_DB)."; return; }
        var decision = _authorization.Authorize(OperationalOperation.ViewSourceExchangeRates);
        if (!decision.Allowed) { ImportError = decision.ToDisplayText(); return; }
        IsBusy = true; ImportError = null;
        try
        {
            var rates = await _reader.ReadAsync(ct).ConfigureAwait(true);
            // The source holds no time of its own for a rate: every row shows when the list was read
            // (the column is headed "وقت القراءة").
            var observed = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Rows are replaced only after the read succeeds, so a failure leaves the previous
            // rows in place.
            SourceRates.Clear();
            foreach (var rate in rates) SourceRates.Add(new SourceExchangeRateRow(rate, observed));
            // This is set only on success, so EnsureLoadedAsync tries again after a failure or a
            // cancellation.
            _loaded = true;
        }
        catch (OperationCanceledException) { }
        catch (SourceExchangeRateLimitException) { ImportError = "عدد الأسعار في النظام المالي يتجاوز الحد المسموح للعرض."; }
        catch (Exception ex)
        {
            // Other failures are logged through the reporter and only the display text is kept.
            ImportError = DesktopUiFailureReporter.Capture(_logger, ex, "ReadSourceRates", "SOURCE_RATES_FAILED", "تعذر قراءة أسعار النظام المالي.", "تحقق من اتصال قاعدة Exchange ثم أعد المحاولة.").DisplayText;
        }
        finally { IsBusy = false; Notify(null); }
    }

    /// <summary>
    /// Null when nothing is chosen or the rate fails validation; the reason is then in ImportError.
    /// </summary>
    public ImportPublishedExchangeRate? CreateImport()
    {
        // Without a selection the result is null and ImportError is left unchanged.
        if (SelectedSourceRate is null) return null;
        var import = new ImportPublishedExchangeRate(ImportName, Buy, Sell);
        // A validation failure puts its message in ImportError, and any other exception propagates
        // to the caller.
        try { import.Validate(); return import; }
        catch (PublishedRateValidationException ex) { ImportError = ex.Message; return null; }
    }

    /// <summary>
    /// The invariant culture keeps the decimal point whatever the user's locale, and a missing
    /// price shows as a dash.
    /// </summary>
    private static string Price(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "—";
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Each row of the source list uses the same ObservedText, the time of the refresh that read it.
/// </summary>
public sealed record SourceExchangeRateRow(SourceExchangeRate Rate, string ObservedText)
{
    public string Provider => ImportPublishedExchangeRate.BranchLabel(Rate);
    public string Currency => ImportPublishedExchangeRate.PairLabel(Rate);
    /// <summary>
    /// For example, a buy price of 3.75 with no sell price shows as "3.75 / —".
    /// </summary>
    public string RateText => $"{Rate.BuyPrice?.ToString(CultureInfo.InvariantCulture) ?? "—"} / {Rate.SellPrice?.ToString(CultureInfo.InvariantCulture) ?? "—"}";
}

public sealed record SourceRateImportRow(string Display);
