/*
 * Backs the settings and diagnostics page with two independent loads, each with its own busy flag,
 * error text and refresh command. LoadAsync reads the licence and then the settings snapshot.
 * LoadEventsAsync reads the recent diagnostic events. The Ensure methods run a load only until it
 * has once succeeded, while the refresh commands always read again. Failures are turned into
 * display text by DesktopUiFailureReporter and kept in ErrorMessage or EventsError rather than
 * thrown. A change of the authorization policy raises AuthorizationVersion and CanView again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;
using Cyrilia.WhatsApp.Infrastructure.Windows.Security;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private readonly IOperationalDiagnosticsStore _store;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Set only after a settings read succeeds, so EnsureLoadedAsync keeps retrying after a failed
    /// read.
    /// </summary>
    private bool _loaded;
    private bool _busy;
    private string? _error;
    private string _licenseStatus;
    private SettingsDiagnosticsSnapshot? _snapshot;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private ProductLicenseSnapshot? _productLicense;
    private bool _eventsBusy;
    private string? _eventsError;

    public SettingsViewModel(
        IOperationalDiagnosticsStore store,
        string licenseStatus = "غير مفحوص",
        ILogger<SettingsViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null,
        ProductLicenseSnapshot? productLicense = null,
        Func<ProductLicenseSnapshot>? licenseReader = null,
        MoneyFormatSettingsViewModel? moneyFormat = null)
    {
        _store = store;
        _licenseStatus = licenseStatus;
        _logger = logger ?? NullLogger<SettingsViewModel>.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _productLicense = productLicense;
        // The default reader returns the stored snapshot, which is null when no licence was passed
        // in; LoadAsync checks for null before using the result.
        LicenseReader = licenseReader ?? (() => _productLicense!);
        MoneyFormat = moneyFormat;
        // Each command is disabled while its busy flag is set; the busy setters raise
        // CanExecuteChanged so bound buttons update.
        RefreshCommand = new(() => LoadAsync(), () => !IsBusy);
        RefreshEventsCommand = new(() => LoadEventsAsync(CancellationToken.None), () => !EventsBusy);
        // Every authorization change is counted, so a page can drop a confirmation asked for under
        // the previous one.
        _authorization.Changed += (_, _) => { AuthorizationVersion++; OnPropertyChanged(nameof(CanView)); OnPropertyChanged(nameof(AuthorizationVersion)); };
    }

    /// <summary>
    /// Asks the policy on every read instead of caching, so a binding only needs the
    /// PropertyChanged raised by the Changed handler to pick up a new answer.
    /// </summary>
    public bool CanView => _authorization.Authorize(OperationalOperation.Diagnostics).Allowed;
    public long AuthorizationVersion { get; private set; }
    public string MachineName => Environment.MachineName;
    public MoneyFormatSettingsViewModel? MoneyFormat { get; }

    /// <summary>
    /// Reads the licence again; the licence refresh and the timer both go through it.
    /// </summary>
    public Func<ProductLicenseSnapshot> LicenseReader { get; set; }

    public ProductLicenseSnapshot? ProductLicense
    {
        get => _productLicense;
        private set { _productLicense = value; OnPropertyChanged(); }
    }

    public void UpdateProductLicense(ProductLicenseSnapshot license)
    {
        ProductLicense = license;
        // Derives the status text from the snapshot; the LicenseStatus setter drops the
        // notification when the text is unchanged.
        LicenseStatus = $"{license.State} — {license.Message}";
    }

    public System.Collections.ObjectModel.ObservableCollection<SystemDiagnosticEventRow> Events { get; } = [];
    public AsyncRelayCommand RefreshEventsCommand { get; }
    public bool EventsLoaded { get; private set; }

    public bool EventsBusy
    {
        get => _eventsBusy;
        private set { _eventsBusy = value; OnPropertyChanged(); RefreshEventsCommand.RaiseCanExecuteChanged(); }
    }

    public string? EventsError
    {
        get => _eventsError;
        private set { _eventsError = value; OnPropertyChanged(); }
    }

    public async Task EnsureEventsLoadedAsync(CancellationToken cancellationToken)
    {
        if (!EventsLoaded)
            await LoadEventsAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The recent diagnostic events of the dashboard snapshot (last 8 hours); their detail text is
    /// not shown.
    /// </summary>
    private async Task LoadEventsAsync(CancellationToken cancellationToken)
    {
        // Returns silently when a load is running or diagnostics are not authorized; EventsLoaded
        // stays false, so a later EnsureEventsLoadedAsync tries again.
        if (EventsBusy || !CanView)
            return;
        EventsBusy = true;
        EventsError = null;
        try
        {
            var dashboard = await _store.ReadDashboardAsync(cancellationToken).ConfigureAwait(true);
            // Cleared only after the read has returned, so a failed read leaves the previous rows
            // in place.
            Events.Clear();
            foreach (var item in dashboard.RecentDiagnostics)
                Events.Add(new(item.DiagnosticEventId, item.EventName, item.Severity, item.CreatedUtc));
            EventsLoaded = true;
        }
        catch (Exception exception)
        {
            EventsError = DesktopUiFailureReporter.Capture(_logger, exception, "LoadDiagnosticEvents",
                "DIAGNOSTIC_EVENTS_UNAVAILABLE", SystemText.EventsUnavailable, SystemText.ReadRetry).DisplayText;
        }
        finally
        {
            EventsBusy = false;
            // EventsLoaded has no notifying setter, so its change is raised here, after both
            // success and failure.
            OnPropertyChanged(nameof(EventsLoaded));
        }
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
        // A second call while a load runs returns at once without waiting for the running load.
        if (IsBusy)
            return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The licence is read before the store, so it is refreshed even if ReadSettingsAsync
            // throws; an exception from LicenseReader lands in the same catch.
            if (LicenseReader() is { } license) UpdateProductLicense(license);
            Snapshot = await _store.ReadSettingsAsync(cancellationToken).ConfigureAwait(true);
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
            // Runs after both success and failure so the refresh command is re-enabled.
            IsBusy = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
