/*
 * Loads a dashboard snapshot from the diagnostics store and exposes it to the view as formatted
 * text and two observable collections, all gated by the authorization policy for the Diagnostics
 * operation. LoadAsync is the only read path, reached through EnsureLoadedAsync or RefreshCommand.
 * An access version, bumped by OnAccessChanged whenever read permission flips, lets a read that
 * finishes after the flip be discarded. OnAccessChanged also clears every displayed value, and a
 * load requested while another is running becomes at most one queued follow-up reload.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class DashboardViewModel : INotifyPropertyChanged
{
    private readonly IOperationalDiagnosticsStore _store;
    private readonly ILogger<DashboardViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    /// <summary>
    /// Set after the first read whose result was applied; EnsureLoadedAsync skips loading while it
    /// is true, and OnAccessChanged resets it.
    /// </summary>
    private bool _loaded;
    private bool _busy;
    private string? _error;
    private DashboardSnapshot? _snapshot;
    /// <summary>
    /// Last observed CanRead value, so OnAccessChanged reacts only to real transitions rather than
    /// to every Changed event.
    /// </summary>
    private bool _readAllowed;
    /// <summary>
    /// Incremented on each permission transition; a read started under an older value is treated as
    /// stale.
    /// </summary>
    private long _accessVersion;
    /// <summary>
    /// Access version the most recent read started under, compared in the busy branch of LoadAsync.
    /// </summary>
    private long _loadVersion;
    /// <summary>
    /// Set when a load was requested during a read that began under an outdated access version; the
    /// finally block then reloads.
    /// </summary>
    private bool _reloadAfterRead;

    public DashboardViewModel(
        IOperationalDiagnosticsStore store,
        WorkerMonitoringViewModel worker,
        SignalRMonitoringViewModel signalR,
        OutboundSendingMonitoringViewModel sending,
        ILogger<DashboardViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _logger = logger ?? NullLogger<DashboardViewModel>.Instance;
        Worker = worker;
        SignalR = signalR;
        Sending = sending;
        // Without a policy, a permissive default is used.
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // Captured before subscribing so the first Changed event is compared against the state at
        // construction.
        _readAllowed = CanRead;
        _authorization.Changed += OnAccessChanged;
        // Refresh ignores cancellation and is enabled only while reading is allowed and no load is
        // running; the last argument turns a denial decision into the displayed error text.
        RefreshCommand = new AsyncRelayCommand(
            () => LoadAsync(CancellationToken.None),
            () => CanRead && !IsBusy,
            _authorization,
            OperationalOperation.Diagnostics,
            decision => ErrorMessage = DesktopUiFailureReporter
                .AuthorizationDenied(
                    _logger,
                    OperationalOperation.Diagnostics,
                    decision).DisplayText);
    }

    public DashboardSnapshot? Snapshot
    {
        get => _snapshot;
        // Every derived text property reads Snapshot, so each one is announced here to refresh its
        // binding.
        private set
        {
            _snapshot = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SentInShift));
            OnPropertyChanged(nameof(PendingInShift));
            OnPropertyChanged(nameof(SuccessRateInShift));
            OnPropertyChanged(nameof(AttentionInShift));
            OnPropertyChanged(nameof(AttentionDetailText));
            OnPropertyChanged(nameof(ProductSchemaText));
            OnPropertyChanged(nameof(OldestPendingInShiftText));
            OnPropertyChanged(nameof(ShiftPeriodText));
        }
    }
    public string SentInShift
        => Snapshot?.SentInShift.ToString("N0") ?? BusinessCopy.Missing;

    public string PendingInShift
        => Snapshot?.PendingInShift.ToString("N0") ?? BusinessCopy.Missing;

    public string SuccessRateInShift
        => Snapshot is null
            ? "—"
            : $"{Snapshot.SuccessRateInShift:N2}%";

    /// <summary>
    /// Sums retries with open failures and open dead letters, each falling back to its total count
    /// when the open count is null; e.g. 3 retries, OpenFailed null with Failed 2, and
    /// OpenDeadLetter 1 gives 6.
    /// </summary>
    public string AttentionInShift
        => Snapshot is null
            ? "—"
            : (Snapshot.RetryScheduledInShift
                + (Snapshot.OpenFailedInShift ?? Snapshot.FailedInShift)
                + (Snapshot.OpenDeadLetterInShift ?? Snapshot.DeadLetterInShift)
               ).ToString("N0");

    /// <summary>
    /// Uses the same fallbacks as AttentionInShift, so the two detail numbers match the failure and
    /// dead-letter parts of that sum.
    /// </summary>
    public string AttentionDetailText
        => Snapshot is null
            ? "—"
            : string.Format(
                "غير مراجعة: فشلت {0:N0} · متوقفة {1:N0}",
                Snapshot.OpenFailedInShift ?? Snapshot.FailedInShift,
                Snapshot.OpenDeadLetterInShift ?? Snapshot.DeadLetterInShift);

    public string ProductSchemaText
        => Snapshot is null
            ? "—"
            : string.Format(
                "الإصدار {0}",
                Snapshot.ProductSchema);

    /// <summary>
    /// Both a missing snapshot and a null oldest timestamp fall into the first branch.
    /// </summary>
    public string OldestPendingInShiftText
        => Snapshot?.OldestPendingInShiftUtc is not { } oldest
            ? "لا يوجد"
            : oldest.ToLocalTime().ToString(
                "yyyy-MM-dd HH:mm:ss");

    public string ShiftPeriodText
        => Snapshot is null
            ? "آخر 8 ساعات"
            : string.Format(
                "من {0:yyyy-MM-dd HH:mm} حتى الآن",
                Snapshot.ShiftStartUtc.ToLocalTime());

    public ObservableCollection<HourlyMessageMetric> Hours { get; } = new();
    public ObservableCollection<DiagnosticEventItem> Diagnostics { get; } = new();
    public AsyncRelayCommand RefreshCommand { get; }
    public WorkerMonitoringViewModel Worker { get; }
    public SignalRMonitoringViewModel SignalR { get; }
    public OutboundSendingMonitoringViewModel Sending { get; }
    public bool IsBusy
    {
        get => _busy;
        // Re-evaluates the command so refresh is disabled for the length of a load.
        private set { _busy = value; OnPropertyChanged(); RefreshCommand.RaiseCanExecuteChanged(); }
    }
    public string? ErrorMessage
    {
        get => _error;
        private set { _error = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Loads only once per access state; after a permission change resets _loaded, the next call
    /// loads again.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken ct = default)
    {
        if (!_loaded)
        {
            await LoadAsync(ct);
        }
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Quietly does nothing when reading is not permitted or the token is already cancelled.
        if (!CanRead || ct.IsCancellationRequested)
        {
            return;
        }

        // A concurrent request is dropped, but if the running read began before a permission
        // change its result will be thrown away, so one reload is queued instead.
        if (IsBusy)
        {
            _reloadAfterRead |= _loadVersion != _accessVersion;
            return;
        }

        // Records the access version this read belongs to, in both the local and the field.
        var version = _loadVersion = _accessVersion;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var value = await _store.ReadDashboardAsync(ct);
            // Discards the result if permission was revoked or changed while awaiting, so data
            // read under the old access is never shown.
            if (!IsReadCurrent(version))
            {
                return;
            }

            LastReadLocal = DateTime.Now;
            Snapshot = value;
            Hours.Clear(); foreach (var h in value.Hours) Hours.Add(h);
            Diagnostics.Clear(); foreach (var d in value.RecentDiagnostics) Diagnostics.Add(d);
            // LastReadLocal is announced only after the snapshot and both collections are filled.
            _loaded = true; OnPropertyChanged(nameof(LastReadLocal));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A pre-existing snapshot remains visible; a cancelled read is not
            // reported as a failure.
        }
        catch (Exception ex)
        {
            // Failures of a stale read are not shown, since the state they refer to has already
            // been cleared.
            if (IsReadCurrent(version))
            {
                ErrorMessage = DesktopUiFailureReporter
                    .Capture(
                        _logger,
                        ex,
                        "Dashboard.Load",
                        "DASHBOARD_LOAD_FAILED",
                        "تعذر تحميل مؤشرات لوحة التحكم.",
                        "تحقق من الاتصال ثم أعد المحاولة.")
                    .DisplayText;
            }
        }
        finally
        {
            // Cleared before any reload so the nested LoadAsync does not take the busy branch and
            // return at once.
            IsBusy = false;
            if (_reloadAfterRead)
            {
                _reloadAfterRead = false;
                // The queued reload runs only if reading is still allowed, and without the
                // caller's token.
                if (CanRead)
                {
                    await LoadAsync(CancellationToken.None);
                }
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Asks the policy on every access rather than caching, so it always reflects the current
    /// decision.
    /// </summary>
    public bool CanRead => _authorization.Authorize(OperationalOperation.Diagnostics).Allowed;
    public DateTime? LastReadLocal { get; private set; }
    private bool IsReadCurrent(long version) => CanRead && version == _accessVersion;

    /// <summary>
    /// Writes backing fields directly and then raises a single notification with a null name,
    /// meaning all properties changed, instead of one per property; bumping the version also
    /// invalidates any read in flight.
    /// </summary>
    private void OnAccessChanged(object? sender, EventArgs args)
    {
        var readAllowed = CanRead;
        if (_readAllowed != readAllowed)
        {
            _readAllowed = readAllowed;
            _accessVersion++;
            _loaded = false;
            _snapshot = null;
            _error = null;
            LastReadLocal = null;
            Hours.Clear();
            Diagnostics.Clear();
            OnPropertyChanged(null);
        }

        // Runs even without a transition, so the command's enabled state follows every policy
        // change.
        RefreshCommand.RaiseCanExecuteChanged();
    }
}
