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

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Outbound queue counters and the most recent delivery attempts; read every 30 seconds once
/// monitoring starts.
/// </summary>
public sealed class OutboundSendingMonitoringViewModel : INotifyPropertyChanged, IDisposable
{
    private const int MaximumAttempts = 50;
    private readonly IOutboundSendingMonitoringStore _store;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly ILogger _logger;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private OutboundSendingMonitoringSnapshot? _snapshot;
    private bool _busy;
    private string? _error;

    public OutboundSendingMonitoringViewModel(
        IOutboundSendingMonitoringStore store,
        ILogger<OutboundSendingMonitoringViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _timer.Tick += OnTick;
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None), () => !IsBusy,
            _authorization, OperationalOperation.Diagnostics,
            decision => ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.Diagnostics, decision).DisplayText);
    }

    public OutboundSendingMonitoringSnapshot? Snapshot { get => _snapshot; private set { _snapshot = value; OnPropertyChanged(); } }
    public bool IsBusy { get => _busy; private set { _busy = value; OnPropertyChanged(); RefreshCommand?.RaiseCanExecuteChanged(); } }
    public string? ErrorMessage { get => _error; private set { _error = value; OnPropertyChanged(); } }
    public AsyncRelayCommand RefreshCommand { get; }

    public Task EnsurePresentationReadAsync(CancellationToken ct = default)
        => Snapshot is null ? RefreshAsync(ct) : Task.CompletedTask;

    public async Task StartMonitoringAsync(CancellationToken ct)
    {
        await RefreshAsync(ct).ConfigureAwait(true);
        _timer.Start();
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        if (IsBusy || !_authorization.Authorize(OperationalOperation.Diagnostics).Allowed) return;
        IsBusy = true;
        try
        {
            Snapshot = await _store.ReadAsync(MaximumAttempts, ct).ConfigureAwait(true);
            ErrorMessage = null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, ex, "Sending.Refresh", "OUTBOUND_MONITORING_READ_FAILED",
                "تعذر قراءة حالة الإرسال.", "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
        }
        finally { IsBusy = false; }
    }

    private async void OnTick(object? sender, EventArgs e) => await RefreshAsync(CancellationToken.None).ConfigureAwait(true);

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
