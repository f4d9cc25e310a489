/*
 * Drives the message reports screen. It holds the date range, search text, state and row-limit
 * filters, checks them, and turns them into a UTC request for the reporting store. The returned
 * snapshot fills the observable collections and summary texts the view binds to. A lifetime
 * counter is bumped on suspension and on diagnostics access changes, and any load or details read
 * that finishes under an older lifetime is discarded. Message details come from an optional read
 * store, and a separate version counter lets only the newest open request update the details
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Reporting;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Reports;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class ReportsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Inclusive day count. A FromDate 365 days before ToDate spans 366 days and passes; one day
    /// earlier spans 367 and is rejected.
    /// </summary>
    private const int MaximumRangeDays = 366;
    private readonly IMessageReportingStore _store;
    private readonly ILogger<ReportsViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    /// <summary>
    /// The default window is today plus the six days before it, the same range that ApplyPreset(7)
    /// produces.
    /// </summary>
    private DateTime? _fromDate = DateTime.Today.AddDays(-6);
    private DateTime? _toDate = DateTime.Today;
    private string _searchText = string.Empty;
    private MessageReportStateOption _selectedState;
    private int _maxRows = 300;
    private MessageReportSnapshot? _snapshot;
    /// <summary>
    /// The request of the last successful load. It stays null until then and is reset when access
    /// flips; PendingChanges and the ratio texts read it.
    /// </summary>
    private MessageReportRequest? _applied;
    private bool _loaded;
    private bool _active = true;
    /// <summary>
    /// The last seen diagnostics permission, so OnAccessChanged can tell a real flip from a
    /// repeated raise.
    /// </summary>
    private bool _allowed;
    private bool _isBusy;
    /// <summary>
    /// Incremented on suspension and on access flips; loads and details reads capture it before
    /// awaiting and drop their results if it moved.
    /// </summary>
    private long _lifetime;
    /// <summary>
    /// The lifetime the most recent load started under, which lets ResumePresentation spot a
    /// still-running load begun before a suspension.
    /// </summary>
    private long _requestLifetime;
    /// <summary>
    /// Set by ResumePresentation; the finally block of LoadAsync reads it to start a fresh load
    /// after a stale one ends.
    /// </summary>
    private bool _reloadOnCompletion;
    private string? _errorMessage;
    private string _appliedFilterText = ReportsText.NotApplied;
    private readonly IMessageReadStore? _messageReader;
    private MessageReportMessageRow? _selectedMessage;
    /// <summary>
    /// Bumped by every details open and every CloseDetails, so only the newest details read may
    /// publish its result.
    /// </summary>
    private long _detailsVersion;
    public ReportsViewModel(
        IMessageReportingStore store,
        ILogger<ReportsViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null,
        IMessageReadStore? messageReader = null)
    {
        _store = store;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ReportsViewModel>.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _messageReader = messageReader;
        _allowed = _authorization.Authorize(OperationalOperation.Diagnostics).Allowed;
        // Entry 0 has a null value meaning all states, followed by one option per
        // OutboundMessageState value; the default selection and ClearSearch both rely on index 0.
        StateOptions = new ObservableCollection<MessageReportStateOption>(
            new[] { new MessageReportStateOption(null, ReportsText.AllStates) }
                .Concat(Enum.GetValues(typeof(OutboundMessageState)).Cast<OutboundMessageState>()
                    .Select(state => new MessageReportStateOption(state, ReportsViewModelStateLabels.Label(state)))));
        _selectedState = StateOptions[0];

        ApplyCommand = new AsyncRelayCommand(
            () => LoadAsync(CancellationToken.None),
            () => CanView && !IsBusy && ValidationError is null,
            _authorization,
            OperationalOperation.Diagnostics);
        TodayCommand = new RelayCommand(_ => ApplyPreset(1), _ => CanView && !IsBusy);
        LastSevenDaysCommand = new RelayCommand(_ => ApplyPreset(7), _ => CanView && !IsBusy);
        LastThirtyDaysCommand = new RelayCommand(_ => ApplyPreset(30), _ => CanView && !IsBusy);
        ClearSearchCommand = new RelayCommand(_ => ClearSearch(), _ => CanView && !IsBusy);
        CloseDetailsCommand = new RelayCommand(_ => CloseDetails());
        OpenDetailsCommand = new AsyncRelayCommand(
            OpenSelectedDetailsAsync,
            () => CanReadDetails && SelectedMessage is not null && !IsBusy);
        // OnAccessChanged runs on every raise of this event, including those from FiltersChanged
        // and NotifyState, and rechecks diagnostics access each time.
        ApplyCommand.CanExecuteChanged += OnAccessChanged;
    }

    /// <summary>
    /// The setters do no equality check, so assigning an unchanged value still raises notifications
    /// and CanExecuteChanged.
    /// </summary>
    public DateTime? FromDate { get => _fromDate; set { _fromDate = value; FiltersChanged(); } }
    public DateTime? ToDate { get => _toDate; set { _toDate = value; FiltersChanged(); } }
    public string SearchText { get => _searchText; set { _searchText = value ?? string.Empty; FiltersChanged(); } }
    public MessageReportStateOption SelectedState { get => _selectedState; set { _selectedState = value; FiltersChanged(); } }
    public int MaxRows { get => _maxRows; set { _maxRows = value; FiltersChanged(); } }
    public IReadOnlyList<int> Limits { get; } = [100, 300, 500];
    public ObservableCollection<MessageReportStateOption> StateOptions { get; }
    public ObservableCollection<MessageReportPeriodRow> Timeline { get; } = new();
    public ObservableCollection<MessageReportBreakdownItem> Operations { get; } = new();
    public ObservableCollection<MessageReportBreakdownItem> Accounts { get; } = new();
    public ObservableCollection<MessageReportErrorItem> Errors { get; } = new();
    public ObservableCollection<MessageReportMessageRow> Messages { get; } = new();
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand TodayCommand { get; }
    public RelayCommand LastSevenDaysCommand { get; }
    public RelayCommand LastThirtyDaysCommand { get; }
    public RelayCommand ClearSearchCommand { get; }
    public MessageReportSummary? Summary => _snapshot?.Summary;
    public bool CanView => _active && _authorization.Authorize(OperationalOperation.Diagnostics).Allowed;
    public bool IsLoaded => _loaded;
    public bool IsBusy => _isBusy;
    public string? ErrorMessage => _errorMessage;
    public string AppliedFilterText => _appliedFilterText;
    /// <summary>
    /// False before any load. ValidationError is tested first so CaptureRequest, which dereferences
    /// both dates, only runs when they are set.
    /// </summary>
    public bool PendingChanges => _applied is not null && (ValidationError is not null || CaptureRequest() != _applied);
    public bool CanInteract => CanView && !IsBusy && ErrorMessage is null && _loaded;
    /// <summary>
    /// Empty means loaded, all summary counters summing to zero and all five collections holding no
    /// items.
    /// </summary>
    public bool IsEmpty => _loaded && Summary is { } s && s.Created + s.Sent + s.Pending + s.Active + s.RetryScheduled + s.Failed + s.DeadLetter + s.Cancelled + s.Attempts + s.UniqueRecipients + s.Accounts == 0 && Timeline.Count + Operations.Count + Accounts.Count + Errors.Count + Messages.Count == 0;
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
    public string AwaitingText => Summary?.AwaitingProvider.ToString("N0") ?? "—";
    public string AttentionText => Summary?.NeedsAttention.ToString("N0") ?? "—";
    /// <summary>
    /// Shown only when no state filter was applied. For example 90 sent, 8 failed and 2
    /// dead-lettered give 9000 / 100 = 90.00%; the decimal casts avoid integer division.
    /// </summary>
    public string SuccessRateText => Summary is { } s && !(_applied?.State).HasValue && s.Sent + s.Failed + s.DeadLetter != 0
        ? string.Format("{0:N2}%", (decimal)s.Sent * 100 / (decimal)(s.Sent + s.Failed + s.DeadLetter))
        : "—";
    public string RatioExplanation => _applied?.State.HasValue == true
        ? ReportsText.RatioFiltered
        : Summary is { } s && s.Sent + s.Failed + s.DeadLetter != 0
            ? string.Format("{0:N0} ÷ ({1:N0} + {2:N0} + {3:N0})", s.Sent, s.Sent, s.Failed, s.DeadLetter)
            : ReportsText.RatioEmpty;
    public string SecondaryMetricsText => Summary is { } s
        ? string.Format(ReportsText.ActivityFormat, s.Attempts, s.UniqueRecipients, s.Accounts)
        : "—";
    /// <summary>
    /// Uses the applied row limit once a load succeeded, and the current selection before that.
    /// </summary>
    public string ResultsText => string.Format(ReportsText.ResultsFormat, Messages.Count, _applied?.MaximumRows ?? MaxRows);
    public string ValidationErrorText => ValidationError ?? string.Empty;

    /// <summary>
    /// Checks run in order and return the first failing message; null means the filters are valid.
    /// </summary>
    public string? ValidationError
    {
        get
        {
            if (FromDate is null || ToDate is null) return ReportsText.DatesRequired;
            if (ToDate.Value.Date < FromDate.Value.Date) return ReportsText.DateOrder;
            if ((ToDate.Value.Date - FromDate.Value.Date).TotalDays + 1 > MaximumRangeDays) return ReportsText.RangeLimit;
            // A ToDate on the last representable day would overflow the AddDays(1) in
            // CaptureRequest.
            if (ToDate.Value.Date == DateTime.MaxValue.Date) return ReportsText.DateOverflow;
            // Only 1 to 500 rows are accepted, matching the largest entry of Limits.
            return MaxRows is >= 1 and <= 500 ? null : ReportsText.RowsLimit;
        }
    }

    /// <summary>
    /// CallerMemberName supplies the setter's property name, so each filter setter notifies its own
    /// property plus the derived validation ones.
    /// </summary>
    private void FiltersChanged([CallerMemberName] string? name = null)
    {
        OnPropertyChanged(name);
        OnPropertyChanged(nameof(PendingChanges)); OnPropertyChanged(nameof(ValidationError)); OnPropertyChanged(nameof(ValidationErrorText));
        ApplyCommand?.RaiseCanExecuteChanged();
    }

    private MessageReportRequest CaptureRequest()
    {
        // Search text is trimmed and cut to 100 characters; an empty result becomes a null search.
        string text = SearchText.Trim(); if (text.Length > 100) text = text.Substring(0, 100);
        // The range runs from local midnight of FromDate to the exclusive local midnight after
        // ToDate, both converted to UTC, so ToDate's whole day is included.
        return new(DateTime.SpecifyKind(FromDate!.Value.Date, DateTimeKind.Local).ToUniversalTime(),
            DateTime.SpecifyKind(ToDate!.Value.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime(),
            text.Length == 0 ? null : text, SelectedState?.Value, MaxRows);
    }

    /// <summary>
    /// Loads only while nothing has loaded yet; after a success it does nothing.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (!_loaded) await LoadAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Returns without a message when hidden, unauthorized, already busy or invalid.
        if (!CanView || IsBusy || ValidationError is not null) return;
        // The lifetime is captured before the await, and any open details are closed because the
        // rows they came from are about to be replaced.
        MessageReportRequest request = CaptureRequest(); long lifetime = _lifetime; _requestLifetime = lifetime; CloseDetails(); _errorMessage = null; _isBusy = true; NotifyState();
        try
        {
            var snapshot = await _store.ReadAsync(request, cancellationToken).ConfigureAwait(true);
            // A result that arrives after a suspension or access change is dropped, so _loaded
            // keeps its earlier value.
            if (!Current(lifetime)) return;
            _snapshot = snapshot; _applied = request;
            // The end date shown is the exclusive bound minus one day, which is ToDate again.
            // First always finds a match because request.State came from a StateOptions entry.
            _appliedFilterText = string.Format(ReportsText.AppliedFormat, request.FromUtc.ToLocalTime(), request.ToUtcExclusive.ToLocalTime().AddDays(-1),
                StateOptions.First(x => x.Value == request.State).Label, request.Search ?? ReportsText.NoSearch, request.MaximumRows);
            Replace(Timeline, snapshot.Timeline.Select(x => new MessageReportPeriodRow(x)));
            Replace(Operations, snapshot.Operations); Replace(Accounts, snapshot.Accounts); Replace(Errors, snapshot.Errors);
            Replace(Messages, snapshot.Messages.Select(x => new MessageReportMessageRow(x)));
            _loaded = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Failures are only reported if the load is still current; otherwise the stale error
            // is dropped.
            if (Current(lifetime)) _errorMessage = DesktopUiFailureReporter.Capture(_logger, exception, "Reports.Load", "REPORTS_LOAD_FAILED", ReportsText.LoadFailed, ReportsText.RetryAdvice).DisplayText;
        }
        finally
        {
            // The flag is cleared before busy is lowered. EnsureLoadedAsync then reloads only if
            // _loaded is false, which SuspendPresentation set while this load was running.
            bool reload = _reloadOnCompletion && CanView; _reloadOnCompletion = false; _isBusy = false; NotifyState();
            if (reload) await EnsureLoadedAsync(CancellationToken.None).ConfigureAwait(true);
        }
    }

    private void NotifyState()
    {
        // A null property name tells bindings that every property may have changed.
        OnPropertyChanged(null); ApplyCommand.RaiseCanExecuteChanged(); TodayCommand.RaiseCanExecuteChanged();
        LastSevenDaysCommand.RaiseCanExecuteChanged(); LastThirtyDaysCommand.RaiseCanExecuteChanged(); ClearSearchCommand.RaiseCanExecuteChanged(); OpenDetailsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// ApplyPreset(1) selects today only, and 7 selects today and the six days before; LoadAsync
    /// still refuses to run while busy.
    /// </summary>
    private void ApplyPreset(int days) { ToDate = DateTime.Today; FromDate = DateTime.Today.AddDays(-(days - 1)); ApplyCommand.Execute(null); }
    /// <summary>
    /// Clearing also resets the state filter to the all-states option before reloading.
    /// </summary>
    private void ClearSearch() { SearchText = string.Empty; SelectedState = StateOptions[0]; ApplyCommand.Execute(null); }
    public void ResumePresentation()
    {
        _active = true;
        // A load started before the last suspension will be discarded, so another load is queued
        // for when it ends.
        if (IsBusy && _requestLifetime != _lifetime) _reloadOnCompletion = true;
        NotifyState();
    }
    public void SuspendPresentation()
    {
        // Bumping the lifetime invalidates in-flight work; if a load is running, _loaded is
        // cleared so the next EnsureLoadedAsync fetches again.
        _active = false; _lifetime++; if (IsBusy) _loaded = false; CloseDetails(); NotifyState();
    }
    /// <summary>
    /// Current also requires CanView, so a hidden or unauthorized view drops results even under the
    /// same lifetime.
    /// </summary>
    private bool Current(long lifetime) => CanView && lifetime == _lifetime;

    private void OnAccessChanged(object? sender, EventArgs args)
    {
        bool allowed = _authorization.Authorize(OperationalOperation.Diagnostics).Allowed;
        // Only a real change of permission wipes the loaded data and invalidates in-flight work;
        // repeated raises leave it intact.
        if (_allowed != allowed)
        {
            _allowed = allowed; _lifetime++; _loaded = false; _snapshot = null; _applied = null; _errorMessage = null;
            _appliedFilterText = ReportsText.NotApplied;
            Timeline.Clear(); Operations.Clear(); Accounts.Clear(); Errors.Clear(); Messages.Clear();
        }
        // Details permission is checked separately on every raise, since it depends on a second
        // operation.
        if (!CanReadDetails) CloseDetails();
        OnPropertyChanged(null); OpenDetailsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Clear then Add raises one reset and one add notification per item rather than a single
    /// change.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source) { target.Clear(); foreach (var item in source) target.Add(item); }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    public MessageReportMessageRow? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            // Reselecting the same row keeps any open details; a different row closes them first.
            if (ReferenceEquals(_selectedMessage, value)) return;
            CloseDetails(); _selectedMessage = value; OnPropertyChanged(); OpenDetailsCommand.RaiseCanExecuteChanged();
        }
    }
    public bool CanReadDetails => CanView && _messageReader is not null && _authorization.Authorize(OperationalOperation.ViewOutboundMessages).Allowed;
    public MessageDetailsViewModel? Details { get; private set; }
    public bool HasDetailsContext { get; private set; }
    public bool IsDetailsBusy { get; private set; }
    public string? DetailsError { get; private set; }
    public RelayCommand CloseDetailsCommand { get; }
    public AsyncRelayCommand OpenDetailsCommand { get; }

    public async Task OpenMessageDetailsAsync(long messageId)
    {
        // Only ids present in the loaded Messages are read, and only while the grid is
        // interactive.
        if (!CanReadDetails || !CanInteract || !Messages.Any(row => row.MessageId == messageId)) return;
        long version = ++_detailsVersion; long lifetime = _lifetime;
        HasDetailsContext = true; IsDetailsBusy = true; Details = null; DetailsError = null; OnPropertyChanged(null);
        try
        {
            var details = await _messageReader!.ReadDetailsAsync(messageId, CancellationToken.None).ConfigureAwait(true);
            // Dropped if the view was suspended, permission was lost, or a newer open or close
            // happened meanwhile.
            if (!Current(lifetime) || !CanReadDetails || version != _detailsVersion) return;
            // A null result or one with a different id is shown as unavailable instead of as
            // details.
            Details = details is not null && details.Id == messageId ? new MessageDetailsViewModel(details) : null;
            DetailsError = Details is null ? ReportsText.MessageUnavailable : null;
        }
        catch (Exception exception)
        {
            if (Current(lifetime) && CanReadDetails && version == _detailsVersion)
                DetailsError = DesktopUiFailureReporter.Capture(_logger, exception, "Reports.Details", "REPORT_MESSAGE_READ_FAILED", ReportsText.DetailsFailed, ReportsText.RetryAdvice).DisplayText;
        }
        finally
        {
            // Only the newest request clears the busy flag; superseded ones were already reset by
            // CloseDetails or the newer open.
            if (version == _detailsVersion) { IsDetailsBusy = false; OnPropertyChanged(null); }
        }
    }

    private Task OpenSelectedDetailsAsync() => SelectedMessage is { } row ? OpenMessageDetailsAsync(row.MessageId) : Task.CompletedTask;

    private void CloseDetails()
    {
        // Bumping the version makes any pending details read discard its result.
        _detailsVersion++; Details = null; DetailsError = null; HasDetailsContext = false; IsDetailsBusy = false; OnPropertyChanged(null);
    }
}
