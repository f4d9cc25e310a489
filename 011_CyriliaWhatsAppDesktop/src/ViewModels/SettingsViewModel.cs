using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Read-only diagnostics page. The snapshot is loaded once on first visit, and RefreshCommand
/// reloads it on demand.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly IOperationalDiagnosticsStore _store;
    private readonly ILogger<SettingsViewModel> _logger;
    private bool _loaded;
    private bool _busy;
    private string? _error;
    private string _licenseStatus;
    private SettingsDiagnosticsSnapshot? _snapshot;

    public SettingsViewModel(
        IOperationalDiagnosticsStore store,
        string licenseStatus = "غير مفحوص",
        ILogger<SettingsViewModel>? logger = null)
    {
        _store = store;
        _licenseStatus = licenseStatus;
        _logger = logger ?? NullLogger<SettingsViewModel>.Instance;
        RefreshCommand = new(() => LoadAsync(), () => !IsBusy);
    }

    public string LicenseStatus
    {
        get => _licenseStatus;
        private set
        {
            if (_licenseStatus == value)
                return;
            _licenseStatus = value;
            OnPropertyChanged();
        }
    }

    public SettingsDiagnosticsSnapshot? Snapshot
    {
        get => _snapshot;
        private set
        {
            // Raised even when the same instance is assigned, so a refresh always rebinds.
            _snapshot = value;
            OnPropertyChanged();
        }
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            _busy = value;
            OnPropertyChanged();
            RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _error;
        private set
        {
            _error = value;
            OnPropertyChanged();
        }
    }

    public void UpdateLicenseStatus(string status) => LicenseStatus = status;

    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (!_loaded)
            await LoadAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A call made while a load is running returns at once without waiting for it.
        // EnsureLoadedAsync can therefore complete before any snapshot exists.
        if (IsBusy)
            return;
        IsBusy = true;
        // Cleared before each attempt, so observers see the message go blank. An identical
        // repeated failure then reaches them again.
        ErrorMessage = null;
        try
        {
            Snapshot = await _store.ReadSettingsAsync(cancellationToken).ConfigureAwait(true);
            // Set only after a successful read, so a failed first load is retried on the next
            // visit.
            _loaded = true;
        }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "LoadSettingsDiagnostics",
                "SETTINGS_DIAGNOSTICS_UNAVAILABLE",
                "تعذر تحميل إعدادات التشخيص.",
                "تحقق من اتصال Product DB ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
