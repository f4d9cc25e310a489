/*
 * Backs the system administration pages by exposing the shell's settings, worker, update, sending
 * and source-health view models, plus display strings derived from them, and hides all of it when
 * the user cannot view. AttachAsync subscribes to those shared models and starts their loads, and
 * Dispose removes the subscriptions. Any change in a source or in one of its observed commands
 * causes a blanket Notify that re-queries every binding and command state. Stopping or restarting
 * the service takes two steps: Ask stores the command in _pending, and Confirm runs it only if it
 * can still execute. A change in authorization version discards a pending confirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Infrastructure.Windows.Security;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;

public sealed class SystemAdministrationModel : INotifyPropertyChanged, IDisposable
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// When true, attach and refresh also load events, worker and sending data, and IsBusy counts
    /// their busy flags.
    /// </summary>
    private readonly bool _workerPage;
    /// <summary>
    /// The stop or restart command awaiting confirmation, or null. Ask sets it, and Confirm,
    /// cancel, Dispose or an authorization-version change clears it.
    /// </summary>
    private ICommand? _pending;
    /// <summary>
    /// Last seen authorization version; OnChanged compares against it to drop a confirmation
    /// requested under earlier permissions.
    /// </summary>
    private long _authorizationVersion;
    /// <summary>
    /// Prevents double subscription when AttachAsync runs more than once.
    /// </summary>
    private bool _attached;

    public SystemAdministrationModel(ShellViewModel shell, bool workerPage)
    {
        _shell = shell;
        _workerPage = workerPage;
        _authorizationVersion = shell.Settings.AuthorizationVersion;
        RefreshCommand = new(_ => Refresh(), _ => CanView && !IsBusy);
        // The Ask commands are disabled while a confirmation is pending, so at most one command
        // can wait at a time.
        AskStopCommand = new(_ => Ask(false), _ => CanView && !PendingConfirmation && _shell.Dashboard.Worker.StopServiceCommand.CanExecute(null));
        AskRestartCommand = new(_ => Ask(true), _ => CanView && !PendingConfirmation && _shell.Dashboard.Worker.RestartServiceCommand.CanExecute(null));
        // Confirm stays enabled only while the pending command itself can still execute.
        ConfirmCommand = new(_ => Confirm(), _ => CanView && _pending?.CanExecute(null) == true);
        CancelConfirmationCommand = new(_ => { _pending = null; Notify(); });
    }

    public bool CanView => _shell.Settings.CanView;
    /// <summary>
    /// Sub-models are null when not viewable, so bindings go empty and derived strings fall back to
    /// Unknown.
    /// </summary>
    public SettingsViewModel? Settings => CanView ? _shell.Settings : null;
    public WorkerMonitoringViewModel? Worker => CanView ? _shell.Dashboard.Worker : null;
    public UpdateViewModel? Updates => CanView ? _shell.Updates : null;
    public OutboundSendingMonitoringViewModel? Sending => CanView ? _shell.Dashboard.Sending : null;
    /// <summary>
    /// On a non-worker page only Settings.IsBusy counts, so a busy worker refresh does not disable
    /// Refresh there.
    /// </summary>
    public bool IsBusy => CanView && (_shell.Settings.IsBusy || (_workerPage && (_shell.Settings.EventsBusy || _shell.Dashboard.Worker.IsBusy)));
    public bool PendingConfirmation => _pending is not null;
    /// <summary>
    /// True when a command was asked for but can no longer run, e.g. because the service state
    /// changed after asking.
    /// </summary>
    public bool ConfirmationStale => PendingConfirmation && _pending?.CanExecute(null) != true;
    public bool LastControlWasRestart { get; private set; }
    public string ConfirmationTitle => LastControlWasRestart ? SystemText.ConfirmRestart : SystemText.ConfirmStop;
    public bool EmptyEvents => CanView && _shell.Settings.EventsLoaded && !_shell.Settings.EventsBusy && _shell.Settings.EventsError is null && _shell.Settings.Events.Count == 0;
    /// <summary>
    /// Tries the updater's version first, then this assembly's version, then Unknown; empty when
    /// not viewable.
    /// </summary>
    public string ClientVersion => CanView ? _shell.Updates.CurrentVersion ?? typeof(SystemAdministrationModel).Assembly.GetName().Version?.ToString() ?? SystemText.Unknown : string.Empty;
    public string WorkerVersion => Worker?.Snapshot?.Heartbeat?.ApplicationVersion ?? SystemText.Unknown;
    public string HeartbeatText => Worker?.Snapshot is not null ? Worker.HeartbeatText : SystemText.Unknown;
    public string Machine => Settings?.MachineName ?? string.Empty;
    public string ServiceName => Worker?.Snapshot?.Service.ServiceName ?? Settings?.Snapshot?.WorkerServiceName ?? SystemText.Unknown;
    public string FinancialSource => CanView ? _shell.SourceHealth.Summary : string.Empty;
    /// <summary>
    /// Strips credentials, query and fragment before display; see SafeSource.
    /// </summary>
    public string SafeUpdateSource => SafeSource(Settings?.Snapshot?.UpdateSource);
    /// <summary>
    /// Unlisted states and a missing license snapshot both map to NoLicenseSnapshot.
    /// </summary>
    public string LicenseState => Settings?.ProductLicense?.State switch
    {
        ProductLicenseState.Valid => SystemText.LicenseValid,
        ProductLicenseState.DevelopmentIncomplete => SystemText.LicenseDevelopment,
        ProductLicenseState.Missing => SystemText.LicenseMissing,
        ProductLicenseState.Invalid => SystemText.LicenseInvalid,
        ProductLicenseState.NotYetValid => SystemText.LicenseNotYetValid,
        ProductLicenseState.Expired => SystemText.LicenseExpired,
        _ => SystemText.NoLicenseSnapshot
    };
    /// <summary>
    /// False when no license is loaded; only a loaded license that disallows operational use
    /// blocks.
    /// </summary>
    public bool LicenseBlocked => Settings?.ProductLicense is { } license && !license.OperationalUseAllowed;
    public string LicenseExpiry => Settings?.ProductLicense?.ExpiresUtc?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? SystemText.Unknown;
    public string LicenseFeatures => Settings?.ProductLicense is not { } license ? SystemText.Unknown : string.Join(" · ", license.Features);
    public string UpdateState => Updates?.State.Stage switch
    {
        ApplicationUpdateStage.Disabled => SystemText.UpdateDisabled,
        ApplicationUpdateStage.Idle => SystemText.UpdateIdle,
        ApplicationUpdateStage.Checking => SystemText.UpdateChecking,
        ApplicationUpdateStage.UpToDate => SystemText.UpdateUpToDate,
        ApplicationUpdateStage.Available => SystemText.UpdateAvailable,
        ApplicationUpdateStage.Downloading => SystemText.UpdateDownloading,
        ApplicationUpdateStage.ReadyToRestart => SystemText.UpdateReady,
        ApplicationUpdateStage.NotInstalled => SystemText.UpdateNotInstalled,
        ApplicationUpdateStage.Error => SystemText.UpdateError,
        ApplicationUpdateStage.CompatibilityBlocked => SystemText.UpdateCompatibilityBlocked,
        ApplicationUpdateStage.DatabaseMigrationRequired => SystemText.UpdateMigrationRequired,
        ApplicationUpdateStage.DatabaseMigrationPreparing => SystemText.UpdateMigrationPreparing,
        ApplicationUpdateStage.DatabaseMigrating => SystemText.UpdateMigrating,
        ApplicationUpdateStage.VerifyingPackage => SystemText.UpdateVerifying,
        ApplicationUpdateStage.ImportingOfflineBundle => SystemText.UpdateImporting,
        ApplicationUpdateStage.Recovering => SystemText.UpdateRecovering,
        ApplicationUpdateStage.MaintenanceRequired => SystemText.UpdateMaintenance,
        _ => SystemText.Unknown
    };
    /// <summary>
    /// Indeterminate progress for every busy update stage except Downloading.
    /// </summary>
    public bool UpdateIndeterminate => (Updates?.IsBusy ?? false) && Updates.State.Stage != ApplicationUpdateStage.Downloading;
    /// <summary>
    /// Download is withheld while a database migration is required first, even if the updater
    /// allows it.
    /// </summary>
    public bool CanDownloadPackage => (Updates?.State.CanDownload ?? false) && !NeedsDatabasePreparation;
    public bool NeedsDatabasePreparation => Updates?.State.Stage == ApplicationUpdateStage.DatabaseMigrationRequired;
    public RelayCommand RefreshCommand { get; }
    public RelayCommand AskStopCommand { get; }
    public RelayCommand AskRestartCommand { get; }
    public RelayCommand ConfirmCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }

    /// <summary>
    /// Subscribes once, then starts the loads concurrently and awaits them. A second call reloads
    /// the data but does not subscribe again.
    /// </summary>
    public async Task AttachAsync()
    {
        if (!_attached)
        {
            _attached = true;
            foreach (var s in Sources()) s.PropertyChanged += OnChanged;
            foreach (var c in ObservedCommands()) c.CanExecuteChanged += OnCommandChanged;
        }
        var settings = _shell.Settings.EnsureLoadedAsync(CancellationToken.None);
        var events = Task.CompletedTask;
        var sending = Task.CompletedTask;
        if (_workerPage && CanView)
        {
            // Worker refresh runs as a command and is not awaited here.
            _shell.Dashboard.Worker.RefreshCommand.Execute(null);
            sending = _shell.Dashboard.Sending.EnsurePresentationReadAsync(CancellationToken.None);
            events = _shell.Settings.EnsureEventsLoadedAsync(CancellationToken.None);
        }
        // If any load faults, WhenAll rethrows and the final Notify is skipped.
        await Task.WhenAll(settings, events, sending);
        Notify();
    }

    /// <summary>
    /// Unsubscribing stops the shared shell models from holding this instance through its handlers.
    /// Resetting _attached allows a later AttachAsync to subscribe again.
    /// </summary>
    public void Dispose()
    {
        if (_attached)
        {
            foreach (var s in Sources()) s.PropertyChanged -= OnChanged;
            foreach (var c in ObservedCommands()) c.CanExecuteChanged -= OnCommandChanged;
            _attached = false;
        }
        _pending = null;
    }

    private IEnumerable<INotifyPropertyChanged> Sources() => [_shell.Settings, _shell.Dashboard.Worker, _shell.Updates, _shell.Dashboard.Sending, _shell.SourceHealth];
    /// <summary>
    /// Their CanExecuteChanged events re-evaluate this model's commands, which depend on the stop
    /// and restart predicates.
    /// </summary>
    private IEnumerable<ICommand> ObservedCommands() => [_shell.Dashboard.Worker.StartServiceCommand, _shell.Dashboard.Worker.StopServiceCommand, _shell.Dashboard.Worker.RestartServiceCommand, _shell.Settings.RefreshCommand, _shell.Settings.RefreshEventsCommand, _shell.Updates.CheckCommand, _shell.Updates.DownloadCommand, _shell.Updates.ApplyCommand];

    private void Refresh()
    {
        // Repeats the command guard because Execute can be called without checking CanExecute.
        if (!CanView || IsBusy) return;
        _shell.Settings.RefreshCommand.Execute(null);
        if (_workerPage)
        {
            _shell.Settings.RefreshEventsCommand.Execute(null);
            _shell.Dashboard.Worker.RefreshCommand.Execute(null);
            _shell.Dashboard.Sending.RefreshCommand.Execute(null);
        }
    }

    private void Ask(bool restart)
    {
        var command = restart ? _shell.Dashboard.Worker.RestartServiceCommand : _shell.Dashboard.Worker.StopServiceCommand;
        // Only records the command; nothing runs until Confirm.
        if (!CanView || PendingConfirmation || !command.CanExecute(null)) return;
        LastControlWasRestart = restart;
        _pending = command;
        Notify();
    }

    private void Confirm()
    {
        var command = _pending;
        // If the command can no longer run, it stays pending and ConfirmationStale reports it.
        if (!CanView || command?.CanExecute(null) != true) return;
        // Pending is cleared and announced before execution, so notifications raised while the
        // command runs already see no confirmation.
        _pending = null;
        Notify();
        command.Execute(null);
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Dropping the pending command here means an action asked for under old permissions cannot
        // be confirmed under new ones.
        if (_authorizationVersion != _shell.Settings.AuthorizationVersion)
        {
            _authorizationVersion = _shell.Settings.AuthorizationVersion;
            _pending = null;
        }
        Notify();
    }

    private void OnCommandChanged(object? sender, EventArgs args) => Notify();

    public static string SafeSource(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return SystemText.Unknown;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme is "http" or "https")
            {
                var builder = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty, Query = string.Empty, Fragment = string.Empty };
                return builder.Uri.GetLeftPart(UriPartial.Path);
            }
            if (uri.IsFile) return SystemText.LocalSource;
        }
        return SystemText.SourceConfigured;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify()
    {
        // A null property name tells WPF bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new(null));
        // CancelConfirmationCommand has no predicate, so it is not re-queried.
        RefreshCommand.RaiseCanExecuteChanged();
        AskStopCommand.RaiseCanExecuteChanged();
        AskRestartCommand.RaiseCanExecuteChanged();
        ConfirmCommand.RaiseCanExecuteChanged();
    }
}
