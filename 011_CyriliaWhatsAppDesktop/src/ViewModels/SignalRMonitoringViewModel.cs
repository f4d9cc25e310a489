/*
 * Holds the latest realtime reception health snapshot and the recent errors, both read from the
 * health store under one fixed provider code. RefreshAsync is the single read path, called by the
 * refresh command, EnsurePresentationReadAsync, StartMonitoringAsync and changes to the worker
 * view model's Snapshot. Worker-driven refreshes happen only after StartMonitoringAsync sets the
 * monitoring flag, and Dispose clears that flag and unsubscribes. A busy flag makes overlapping
 * calls return at once instead of queueing.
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

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Latest Belritra realtime (reception) health and its recent errors. It is read again each time
/// the worker monitor publishes a new snapshot, since the Worker owns the connection.
/// </summary>
public sealed class SignalRMonitoringViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// One key is passed to both store reads, so the snapshot and the error list describe the same
    /// provider.
    /// </summary>
    private const string ProviderCode = "Belritra";
    private readonly IProviderRealtimeHealthStore _store;
    private readonly WorkerMonitoringViewModel _worker;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly ILogger _logger;
    private ProviderRealtimeHealthSnapshot? _snapshot;
    private bool _busy;
    private bool _monitoring;
    private string? _error;

    public SignalRMonitoringViewModel(
        IProviderRealtimeHealthStore store,
        WorkerMonitoringViewModel worker,
        ILogger<SignalRMonitoringViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _worker = worker;
        // A missing logger or policy falls back to a shared default instance, so the view model
        // can be built with only the store and the worker.
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // The command is enabled only while not busy, and the last argument turns a denied
        // authorization decision into ErrorMessage text.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None), () => !IsBusy,
            _authorization, OperationalOperation.Diagnostics,
            decision => ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.Diagnostics, decision).DisplayText);
        // This subscription lasts until Dispose removes it, and until then the worker holds a
        // reference to this instance.
        _worker.PropertyChanged += OnWorkerChanged;
    }

    /// <summary>
    /// Setting the snapshot also raises LastFailureText, because that text is derived from the
    /// snapshot.
    /// </summary>
    public ProviderRealtimeHealthSnapshot? Snapshot { get => _snapshot; private set { _snapshot = value; OnPropertyChanged(); OnPropertyChanged(nameof(LastFailureText)); } }
    public ObservableCollection<ProviderRealtimeErrorItem> Errors { get; } = [];
    /// <summary>
    /// The stored failure time is marked UTC and shown in local time, followed by the code or, when
    /// there is no code, the type. For example, 10:00 UTC shows as 13:00:00 at UTC+3. Trim drops
    /// the trailing space when both are null, and no failure gives the fixed text.
    /// </summary>
    public string LastFailureText => Snapshot?.LastFailureUtc is { } failed
        ? $"{DateTime.SpecifyKind(failed, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HH:mm:ss} {Snapshot.LastFailureCode ?? Snapshot.LastFailureType}".Trim()
        : "لا يوجد";
    public bool IsBusy { get => _busy; private set { _busy = value; OnPropertyChanged(); RefreshCommand?.RaiseCanExecuteChanged(); } }
    public string? ErrorMessage { get => _error; private set { _error = value; OnPropertyChanged(); } }
    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// The store is read only while no snapshot is held, so a failed first read leaves it null and
    /// the next call tries again.
    /// </summary>
    public Task EnsurePresentationReadAsync(CancellationToken ct = default)
        => Snapshot is null ? RefreshAsync(ct) : Task.CompletedTask;

    public async Task StartMonitoringAsync(CancellationToken ct)
    {
        // The flag is set before the first read, so later worker snapshots also trigger refreshes.
        _monitoring = true;
        await RefreshAsync(ct).ConfigureAwait(true);
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        // Overlapping calls are dropped, and a denied check returns silently, keeping the earlier
        // data and message.
        if (IsBusy || !_authorization.Authorize(OperationalOperation.Diagnostics).Allowed) return;
        IsBusy = true;
        try
        {
            var snapshot = await _store.ReadLatestAsync(ProviderCode, ct).ConfigureAwait(true);
            // This reads at most 20 errors from the 24 hours before the current UTC time.
            var errors = await _store.ReadRecentErrorsAsync(ProviderCode, 20, DateTime.UtcNow.AddHours(-24), ct).ConfigureAwait(true);
            // The list and snapshot are replaced only after both reads succeed, so a failure keeps
            // the previous data on screen.
            Errors.Clear();
            foreach (var item in errors) Errors.Add(item);
            Snapshot = snapshot;
            ErrorMessage = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, ex, "Reception.Refresh", "REALTIME_HEALTH_READ_FAILED",
                "تعذر قراءة حالة استقبال الرسائل.", "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
        }
        finally { IsBusy = false; }
    }

    private async void OnWorkerChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only Snapshot changes count, and only while monitoring; other worker property changes
        // are ignored.
        if (_monitoring && args.PropertyName == nameof(WorkerMonitoringViewModel.Snapshot))
            await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
    }

    public void Dispose()
    {
        _monitoring = false;
        _worker.PropertyChanged -= OnWorkerChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
