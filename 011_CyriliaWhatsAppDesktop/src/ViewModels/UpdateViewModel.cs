/*
 * Exposes the update service to a WPF view as bindable state and commands. Each command runs its
 * service call through RunAsync, which takes the gate without waiting, creates a cancellation
 * source that CancelCommand can trigger, and replaces State with the snapshot the call returns, or
 * with an Error stage when it throws. The service's StateChanged event also replaces State, on the
 * UI thread, so progress appears while a call is still running. Setting State re-raises the
 * derived properties and re-evaluates every command's CanExecute.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Check, download, install, database preparation and offline bundle import over the update
/// service. One operation runs at a time, sharing the gate with the Worker service commands.
/// </summary>
public sealed class UpdateViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IApplicationUpdateService _service;
    private readonly bool _checkOnStartup;
    private readonly ILogger _logger;
    /// <summary>
    /// Has one slot; WaitAsync with a zero timeout means a second request while it is held is
    /// dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private ApplicationUpdateSnapshot _state;
    /// <summary>
    /// Non-null exactly while RunAsync is running; IsBusy is derived from it and CancelCommand
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _operation;

    public UpdateViewModel(
        IApplicationUpdateService service,
        bool checkOnStartup,
        ILogger<UpdateViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null,
        SemaphoreSlim? operationGate = null)
    {
        _service = service;
        _checkOnStartup = checkOnStartup;
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _gate = operationGate ?? new SemaphoreSlim(1, 1);
        // Starting from the service's current snapshot lets the commands' CanExecute reflect it
        // before any StateChanged event arrives.
        _state = service.Current;
        var policy = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        CheckCommand = Command(_service.CheckAsync, () => State.CanCheck, policy);
        DownloadCommand = Command(_service.DownloadAsync, () => State.CanDownload, policy);
        ApplyCommand = Command(_service.ApplyAndRestartAsync, () => State.CanApply, policy);
        PrepareDatabaseCommand = Command(_service.PrepareDatabaseAsync,
            () => State.Stage == ApplicationUpdateStage.DatabaseMigrationRequired, policy);
        // Offline import is allowed in any stage while nothing is running; closing the file dialog
        // leaves State as it was.
        OfflineUpdateCommand = Command(ImportOfflineBundleAsync, () => true, policy);
        CancelCommand = new RelayCommand(_ => _operation?.Cancel(), _ => IsBusy);
        _service.StateChanged += OnStateChanged;
    }

    public ApplicationUpdateSnapshot State
    {
        get => _state;
        // Message, CurrentVersion and every command's allowed predicate read State, so all of them
        // are re-raised here.
        private set { _state = value; OnPropertyChanged(); OnPropertyChanged(nameof(Message)); OnPropertyChanged(nameof(CurrentVersion)); RaiseCommands(); }
    }
    public string Message => State.Message;
    public string? CurrentVersion => State.CurrentVersion;
    public bool IsBusy => _operation is not null;
    public AsyncRelayCommand CheckCommand { get; }
    public AsyncRelayCommand DownloadCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public AsyncRelayCommand PrepareDatabaseCommand { get; }
    public AsyncRelayCommand OfflineUpdateCommand { get; }
    public RelayCommand CancelCommand { get; }

    public Task CheckOnStartupAsync(CancellationToken cancellationToken)
        => _checkOnStartup ? RunAsync(_service.CheckAsync, cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// All five commands are authorized as SecurityUpdate and run with CancellationToken.None, so
    /// only CancelCommand can stop them. A denial keeps the snapshot but replaces its Message with
    /// the reported text, which also refreshes the commands.
    /// </summary>
    private AsyncRelayCommand Command(Func<CancellationToken, Task<ApplicationUpdateSnapshot>> operation,
        Func<bool> allowed, IOperationalAuthorizationPolicy policy)
        => new(() => RunAsync(operation, CancellationToken.None), () => !IsBusy && allowed(),
            policy, OperationalOperation.SecurityUpdate, decision => State = State with
            {
                Message = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.SecurityUpdate, decision).DisplayText
            });

    private async Task<ApplicationUpdateSnapshot> ImportOfflineBundleAsync(CancellationToken cancellationToken)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Update bundle (*.zip)|*.zip", CheckFileExists = true };
        // ShowDialog returns bool?; only true calls the service. Otherwise the current State is
        // returned, and RunAsync sets that same snapshot again.
        return dialog.ShowDialog() == true
            ? await _service.UseOfflineBundleAsync(dialog.FileName, cancellationToken).ConfigureAwait(true)
            : State;
    }

    private async Task RunAsync(Func<CancellationToken, Task<ApplicationUpdateSnapshot>> operation, CancellationToken cancellationToken)
    {
        // The gate is shared with the Worker service commands, so an update never runs beside a
        // service start or stop.
        if (IsBusy || !await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(true)) return;
        // The linked source is cancelled by either the caller's token or CancelCommand.
        _operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // IsBusy has no setter, so its change is raised by hand.
        OnPropertyChanged(nameof(IsBusy));
        RaiseCommands();
        try
        {
            State = await operation(_operation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { State = _service.Current; }
        catch (Exception exception)
        {
            // The other fields of the last snapshot are kept. The stage becomes Error, and the
            // message is the text Capture returns after logging the exception.
            State = State with
            {
                Stage = ApplicationUpdateStage.Error,
                Message = DesktopUiFailureReporter.Capture(_logger, exception, "Updates", "UPDATE_OPERATION_FAILED",
                    "تعذر إكمال عملية التحديث.", "تحقق من مصدر التحديث ثم أعد المحاولة.").DisplayText
            };
        }
        finally
        {
            // _operation is cleared before the notifications, so IsBusy already reads false when
            // the commands re-evaluate CanExecute.
            _operation.Dispose();
            _operation = null;
            _gate.Release();
            OnPropertyChanged(nameof(IsBusy));
            RaiseCommands();
        }
    }

    /// <summary>
    /// The service reports its stages from worker threads; they are shown on the UI thread.
    /// </summary>
    private void OnStateChanged(object? sender, ApplicationUpdateSnapshot snapshot)
    {
        // With no current WPF Application there is no dispatcher, and the snapshot is assigned
        // directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // BeginInvoke queues the assignment without blocking the service's thread; on the UI
        // thread it is applied at once.
        if (dispatcher is null || dispatcher.CheckAccess()) State = snapshot;
        else dispatcher.BeginInvoke(new Action(() => State = snapshot));
    }

    private void RaiseCommands()
    {
        CheckCommand?.RaiseCanExecuteChanged();
        DownloadCommand?.RaiseCanExecuteChanged();
        ApplyCommand?.RaiseCanExecuteChanged();
        PrepareDatabaseCommand?.RaiseCanExecuteChanged();
        OfflineUpdateCommand?.RaiseCanExecuteChanged();
        CancelCommand?.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        _service.StateChanged -= OnStateChanged;
        // Cancelling makes RunAsync's finally run, which releases the gate and clears _operation.
        _operation?.Cancel();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
