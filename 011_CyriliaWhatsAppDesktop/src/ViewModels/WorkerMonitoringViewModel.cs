/*
 * Shows the Worker service's health in a WPF view and offers start, stop and restart. RefreshAsync
 * reads the service status and the latest heartbeat stored under the service name, then passes
 * both to WorkerHealthEvaluator, which produces Snapshot. After StartMonitoringAsync, a
 * DispatcherTimer repeats the refresh on the UI thread. IsBusy is the one flag that refresh and
 * service changes both check, and each change to it re-evaluates all four commands. A service
 * change also takes the gate without waiting and ends with a refresh, so the new state is shown.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Worker service state plus its last heartbeat, evaluated by WorkerHealthEvaluator; read every
/// 15 seconds once monitoring starts. Start, stop and restart share the service operation gate.
/// </summary>
public sealed class WorkerMonitoringViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Passed to the controller for both stop and start, so a restart can take up to twice this
    /// long.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);
    private readonly string _serviceName;
    private readonly IWorkerServiceStatusReader _status;
    private readonly IWorkerRuntimeHealthStore _health;
    /// <summary>
    /// Optional; while it is null, the three service commands can never execute.
    /// </summary>
    private readonly IWorkerServiceController? _controller;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly SemaphoreSlim _gate;
    private readonly ILogger _logger;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so every timed refresh sets the bound
    /// properties there.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    private WorkerMonitoringSnapshot? _snapshot;
    private bool _busy;
    private string? _error;

    public WorkerMonitoringViewModel(
        string serviceName,
        IWorkerServiceStatusReader status,
        IWorkerRuntimeHealthStore health,
        ILogger<WorkerMonitoringViewModel>? logger = null,
        IWorkerServiceController? controller = null,
        IOperationalAuthorizationPolicy? authorization = null,
        SemaphoreSlim? operationGate = null)
    {
        _serviceName = serviceName;
        _status = status;
        _health = health;
        _controller = controller;
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _gate = operationGate ?? new SemaphoreSlim(1, 1);
        _timer.Tick += OnTick;
        // Refresh is authorized as Diagnostics; a denial is shown through Deny as ErrorMessage.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None), () => !IsBusy,
            _authorization, OperationalOperation.Diagnostics, Deny);
        // ServiceCommand(start, restart): (true, false) only starts, (false, false) only stops,
        // (false, true) stops and then starts.
        StartServiceCommand = ServiceCommand(true, false);
        StopServiceCommand = ServiceCommand(false, false);
        RestartServiceCommand = ServiceCommand(false, true);
    }

    public WorkerMonitoringSnapshot? Snapshot
    {
        get => _snapshot;
        // HealthState and HeartbeatText are computed from Snapshot, so they are raised with it.
        private set { _snapshot = value; OnPropertyChanged(); OnPropertyChanged(nameof(HealthState)); OnPropertyChanged(nameof(HeartbeatText)); }
    }
    /// <summary>
    /// Before the first successful refresh there is no snapshot, and the state is Unknown.
    /// </summary>
    public WorkerHealthState HealthState => Snapshot?.Health ?? WorkerHealthState.Unknown;
    /// <summary>
    /// SpecifyKind marks the stored time as UTC, so ToLocalTime converts it whatever kind it was
    /// read with. With no heartbeat, a dash is shown.
    /// </summary>
    public string HeartbeatText => Snapshot?.Heartbeat is { } beat
        ? DateTime.SpecifyKind(beat.LastHeartbeatUtc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
        : "—";
    public bool IsBusy { get => _busy; private set { _busy = value; OnPropertyChanged(); RaiseCommands(); } }
    public string? ErrorMessage { get => _error; private set { _error = value; OnPropertyChanged(); } }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand StartServiceCommand { get; }
    public AsyncRelayCommand StopServiceCommand { get; }
    public AsyncRelayCommand RestartServiceCommand { get; }

    /// <summary>
    /// The first refresh finishes before the timer starts, so the first tick comes 15 seconds after
    /// it.
    /// </summary>
    public async Task StartMonitoringAsync(CancellationToken ct)
    {
        await RefreshAsync(ct).ConfigureAwait(true);
        _timer.Start();
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        // Returns quietly while busy or when Diagnostics is not authorized, so a tick during a
        // service change is skipped rather than queued.
        if (IsBusy || !_authorization.Authorize(OperationalOperation.Diagnostics).Allowed) return;
        IsBusy = true;
        try
        {
            // If the status read throws, the outer catch keeps the previous Snapshot and sets
            // ErrorMessage.
            var service = await _status.ReadStatusAsync(ct).ConfigureAwait(true);
            WorkerHeartbeatSnapshot? heartbeat = null;
            var available = true;
            string? failure = null;
            try { heartbeat = await _health.ReadLatestAsync(_serviceName, ct).ConfigureAwait(true); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed heartbeat read is part of the evaluation (DatabaseUnavailable), not an error.
                available = false;
                failure = "WORKER_HEARTBEAT_READ_FAILED";
                _logger.LogWarning(ex, "Worker heartbeat read failed.");
            }
            // The Worker beats every 30 s: degraded after two missed beats.
            Snapshot = WorkerHealthEvaluator.Evaluate(service, heartbeat, available, DateTime.UtcNow,
                TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(2), failure);
            // A successful read clears any error left by an earlier refresh or service change.
            ErrorMessage = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Also receives an OperationCanceledException that was not caused by the caller's
            // token.
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, ex, "Worker.Refresh", "WORKER_STATUS_READ_FAILED",
                "تعذر قراءة حالة خدمة Worker.", "تحقق من الخدمة ثم أعد المحاولة.").DisplayText;
        }
        finally { IsBusy = false; }
    }

    private AsyncRelayCommand ServiceCommand(bool start, bool restart) => new(
        () => ChangeServiceAsync(start, restart),
        () => !IsBusy && _controller is not null,
        _authorization, OperationalOperation.ManageWorkerService, Deny);

    private async Task ChangeServiceAsync(bool start, bool restart)
    {
        // Returns without a message when there is no controller or when another operation, such as
        // an update, holds the gate.
        if (_controller is null || !await _gate.WaitAsync(0).ConfigureAwait(true)) return;
        IsBusy = true;
        try
        {
            // Stop runs for stop and for restart, and start runs for start and for restart. With
            // CancellationToken.None, a change cannot be abandoned halfway.
            if (!start) await _controller.StopAsync(ServiceTimeout, CancellationToken.None).ConfigureAwait(true);
            if (start || restart) await _controller.StartAsync(ServiceTimeout, CancellationToken.None).ConfigureAwait(true);
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, ex, "Worker.ServiceControl", "WORKER_SERVICE_CONTROL_FAILED",
                "تعذر تغيير حالة خدمة Worker.", "شغّل البرنامج بصلاحية المسؤول ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            // Busy is cleared before the refresh that follows, because RefreshAsync returns at
            // once while IsBusy is true.
            _gate.Release();
            IsBusy = false;
        }
        // Runs after failures too, so the view shows what the service actually did.
        await RefreshAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// RefreshAsync catches every exception from its reads, so those do not escape this async void
    /// handler.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e) => await RefreshAsync(CancellationToken.None).ConfigureAwait(true);

    private void Deny(OperationalAuthorizationDecision decision)
        => ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.Diagnostics, decision).DisplayText;

    private void RaiseCommands()
    {
        RefreshCommand?.RaiseCanExecuteChanged();
        StartServiceCommand?.RaiseCanExecuteChanged();
        StopServiceCommand?.RaiseCanExecuteChanged();
        RestartServiceCommand?.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        // Stopping the timer and detaching the handler ends the timed refreshes; a refresh already
        // running is not cancelled.
        _timer.Stop();
        _timer.Tick -= OnTick;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
