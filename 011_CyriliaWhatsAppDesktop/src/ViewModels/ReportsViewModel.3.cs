using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Reporting;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Backs the message reports screen. It keeps the filter inputs, loads one snapshot per apply and
/// exposes the results as bindable text and collections.
/// </summary>
public sealed class ReportsViewModel : INotifyPropertyChanged
{
    private const int MaximumRangeDays = 366;
    private readonly Application.Ports.IMessageReportingStore _store;
    private readonly ILogger<ReportsViewModel> _logger;
    /// <summary>
    /// The default range counts today, so today minus six gives seven days, matching the initial
    /// applied-filter text.
    /// </summary>
    private DateTime? _fromDate = DateTime.Today.AddDays(-6);
    private DateTime? _toDate = DateTime.Today;
    private string _searchText = string.Empty;
    private MessageReportStateOption _selectedState;
    private MessageReportSummary _summary;
    private string _appliedFilterText = "آخر 7 أيام";
    private bool _loaded;
    private bool _isBusy;
    private string? _errorMessage;

    public ObservableCollection<MessageReportPeriodRow> Timeline { get; } = [];
    public ObservableCollection<MessageReportBreakdownItem> Operations { get; } = [];
    public ObservableCollection<MessageReportBreakdownItem> Accounts { get; } = [];
    public ObservableCollection<MessageReportErrorItem> Errors { get; } = [];
    public ObservableCollection<MessageReportMessageRow> Messages { get; } = [];

    public ReportsViewModel(
        Application.Ports.IMessageReportingStore store,
        ILogger<ReportsViewModel> logger = null)
    {
        _store = store;
        _logger = logger ?? NullLogger<ReportsViewModel>.Instance;
        // The first option has a null Value, meaning no state filter. ClearSearch and the
        // constructor rely on it staying at index 0.
        StateOptions = new ObservableCollection<MessageReportStateOption>(
            new[] { new MessageReportStateOption(null, "كل الحالات") }
            .Concat(Enum.GetValues(typeof(Domain.Messaging.OutboundMessageState))
                .Cast<Domain.Messaging.OutboundMessageState>()
                .Select(state => new MessageReportStateOption(state, ReportsViewModelStateLabels.Label(state)))));
        _selectedState = StateOptions[0];
        ApplyCommand = new AsyncRelayCommand(
            () => LoadAsync(CancellationToken.None),
            () => !IsBusy);
        TodayCommand = new RelayCommand(_ => ApplyPreset(1));
        LastSevenDaysCommand = new RelayCommand(_ => ApplyPreset(7));
        LastThirtyDaysCommand = new RelayCommand(_ => ApplyPreset(30));
        ClearSearchCommand = new RelayCommand(_ => ClearSearch());
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            if (_fromDate == value)
            {
                return;
            }

            _fromDate = value;
            OnPropertyChanged();
        }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (_toDate == value)
            {
                return;
            }

            _toDate = value;
            OnPropertyChanged();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null from the binding is stored as empty so comparisons and Trim never see null.
            value ??= string.Empty;
            if (_searchText == value)
            {
                return;
            }

            _searchText = value;
            OnPropertyChanged();
        }
    }

    public MessageReportStateOption SelectedState
    {
        get => _selectedState;
        set
        {
            if (_selectedState == value)
            {
                return;
            }

            _selectedState = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<MessageReportStateOption> StateOptions { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand TodayCommand { get; }
    public RelayCommand LastSevenDaysCommand { get; }
    public RelayCommand LastThirtyDaysCommand { get; }
    public RelayCommand ClearSearchCommand { get; }

    public MessageReportSummary? Summary
    {
        get => _summary;
        private set
        {
            // The display texts are computed from Summary, so each one is raised here or bound
            // text would stay stale.
            _summary = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(SentText));
            OnPropertyChanged(nameof(PendingText));
            OnPropertyChanged(nameof(RetryText));
            OnPropertyChanged(nameof(FailedText));
            OnPropertyChanged(nameof(DeadLetterText));
            OnPropertyChanged(nameof(CancelledText));
            OnPropertyChanged(nameof(SuccessRateText));
            OnPropertyChanged(nameof(SecondaryMetricsText));
        }
    }

    public string TotalText => Summary?.Created.ToString("N0") ?? "—";
    public string SentText => Summary?.Sent.ToString("N0") ?? "—";
    /// <summary>
    /// Pending and active messages are shown together as one figure.
    /// </summary>
    public string PendingText => Summary is null ? "—" : (Summary.Pending + Summary.Active).ToString("N0");
    public string RetryText => Summary?.RetryScheduled.ToString("N0") ?? "—";
    public string FailedText => Summary?.Failed.ToString("N0") ?? "—";
    public string DeadLetterText => Summary?.DeadLetter.ToString("N0") ?? "—";
    public string CancelledText => Summary?.Cancelled.ToString("N0") ?? "—";
    public string SuccessRateText
    {
        get
        {
            if (Summary is null)
            {
                return "—";
            }

            // Only finished outcomes count toward the rate; pending, retry and cancelled are left
            // out.
            var denominator = Summary.Sent + Summary.Failed + Summary.DeadLetter;
            // The decimal cast avoids integer division. For example, Sent 90, Failed 5 and
            // DeadLetter 5 give 90.00%.
            return denominator == 0 ? "—" : $"{(decimal)Summary.Sent * 100 / denominator:N2}%";
        }
    }

    public string SecondaryMetricsText => Summary is null
        ? "—"
        : $"المحاولات: {Summary.Attempts:N0}  ·  المستلمون: {Summary.UniqueRecipients:N0}  ·  الحسابات: {Summary.Accounts:N0}";
    public string AppliedFilterText
    {
        get => _appliedFilterText;
        private set
        {
            _appliedFilterText = value;
            OnPropertyChanged();
        }
    }

    public string ResultsText => $"النتائج المعروضة: {Messages.Count:N0} (بحد أقصى 300)";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            OnPropertyChanged();
            // Re-query CanExecute so the apply button is disabled while a load runs.
            ApplyCommand.RaiseCanExecuteChanged();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (_errorMessage == value)
            {
                return;
            }

            _errorMessage = value;
            OnPropertyChanged();
        }
    }

    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_loaded)
        {
            // Preserve operator-selected filters across layout/view-mode changes.
            return;
        }

        await LoadAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Validation and load failures are shown through ErrorMessage and never thrown to the caller.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Guards against overlapping loads, since presets and clear call Execute directly.
        if (IsBusy)
        {
            return;
        }

        // A stale error is cleared before validation so only the current attempt's message shows.
        ErrorMessage = null;
        if (FromDate is not DateTime selectedFrom || ToDate is not DateTime selectedTo)
        {
            ErrorMessage = "حدد تاريخ البداية والنهاية.";
            return;
        }

        if (selectedTo.Date < selectedFrom.Date)
        {
            ErrorMessage = "يجب أن يكون تاريخ النهاية مساويًا لتاريخ البداية أو بعده.";
            return;
        }

        // The day count is inclusive, so the same start and end date is 1 day. 366 lets a full
        // leap year through.
        if ((selectedTo.Date - selectedFrom.Date).TotalDays + 1 > MaximumRangeDays)
        {
            ErrorMessage = $"أقصى فترة للتقرير هي {MaximumRangeDays} يومًا لحماية أداء النظام.";
            return;
        }

        IsBusy = true;
        try
        {
            // The range is sent as local midnights converted to UTC, with an exclusive end at the
            // midnight after ToDate. For example, 2 to 4 March becomes [2 Mar 00:00, 5 Mar 00:00)
            // local.
            var fromLocal = DateTime.SpecifyKind(selectedFrom.Date, DateTimeKind.Local);
            var toLocal = DateTime.SpecifyKind(selectedTo.Date.AddDays(1), DateTimeKind.Local);
            var snapshot = await _store.ReadAsync(
                new MessageReportRequest(
                    fromLocal.ToUniversalTime(),
                    toLocal.ToUniversalTime(),
                    string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                    SelectedState?.Value,
                    MaximumRows: 300),
                cancellationToken).ConfigureAwait(true);

            Summary = snapshot.Summary;
            Replace(Timeline, snapshot.Timeline.Select(x => new MessageReportPeriodRow(x)));
            Replace(Operations, snapshot.Operations);
            Replace(Accounts, snapshot.Accounts);
            Replace(Errors, snapshot.Errors);
            Replace(Messages, snapshot.Messages.Select(x => new MessageReportMessageRow(x)));
            AppliedFilterText = BuildAppliedFilterText(selectedFrom, selectedTo);
            // Messages changes do not notify ResultsText, so it is raised after the replace.
            OnPropertyChanged(nameof(ResultsText));
            // This is set only after a successful load, so a failed first load is tried again by
            // EnsureLoadedAsync.
            _loaded = true;
        }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Reports.Load",
                "REPORTS_LOAD_FAILED",
                "تعذر تحميل تقرير الرسائل.",
                "قلل الفترة أو تحقق من اتصال قاعدة البيانات ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyPreset(int days)
    {
        ToDate = DateTime.Today;
        // Presets count today. For example, days 1 gives today only and days 7 starts six days
        // back.
        FromDate = DateTime.Today.AddDays(-(days - 1));
        ApplyCommand.Execute(null);
    }

    private void ClearSearch()
    {
        SearchText = string.Empty;
        SelectedState = StateOptions[0];
        ApplyCommand.Execute(null);
    }

    private string BuildAppliedFilterText(DateTime from, DateTime to)
    {
        var state = SelectedState?.Label ?? "كل الحالات";
        var search = string.IsNullOrWhiteSpace(SearchText) ? "دون بحث نصي" : "البحث: " + SearchText.Trim();
        return $"الفترة من {from:yyyy-MM-dd} إلى {to:yyyy-MM-dd} · {state} · {search}";
    }

    /// <summary>
    /// Clears and re-adds, raising one change per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed record MessageReportStateOption(Domain.Messaging.OutboundMessageState? Value, string Label);
