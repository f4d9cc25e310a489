using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Provider;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Provider account, its WhatsApp sessions and device routes. Every call to the gateway creates a
/// short-lived session client for the account's current base URL.
/// </summary>
public sealed class ProviderViewModel : INotifyPropertyChanged
{
    private readonly IProviderManagementStore _store;
    private readonly IWhatsAppProviderSessionClientFactory _sessions;
    private readonly IUserDialogService _dialogs;
    private readonly IWhatsAppDeviceCatalogStore _devices;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly ILogger _logger;
    private ProviderManagementSnapshot? _snapshot;
    private ProviderWhatsAppSession? _selectedSession;
    private RouteDestinationOption _selectedDestination;
    private ImageSource? _qrImage;
    private string _baseUrl = string.Empty;
    private string _newSessionName = "Cyrilia";
    private string _routeOperationCode = "*";
    private string _routeBranchScope = "*";
    private string? _error;
    private string? _catalogError;
    private bool _isEnabled;
    private bool _newSessionWebhook;
    private bool _busy;
    private bool _loaded;
    private bool _authExpired;
    private bool _requiresReadback;
    private bool _suspended;

    public ProviderViewModel(
        IProviderManagementStore store,
        IWhatsAppProviderSessionClientFactory sessions,
        IUserDialogService dialogs,
        IWhatsAppDeviceCatalogStore devices,
        ILogger<ProviderViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _sessions = sessions;
        _dialogs = dialogs;
        _devices = devices;
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        RouteDestinationOptions =
        [
            new(0, ProviderText.AllDestinations),
            new(1, ProviderText.PrivateDestination),
            new(2, ProviderText.GroupDestination)
        ];
        _selectedDestination = RouteDestinationOptions[0];
        RefreshCommand = Command(() => LoadAsync(CancellationToken.None), () => CanView && !IsBusy);
        SaveCommand = Command(SaveAccountAsync, () => CanEditConnection);
        CreateWhatsAppSessionCommand = Command(CreateSessionAsync, () => CanMutate && CanUseWhatsAppSessions && !AuthenticationExpired);
        ReauthenticateCommand = Command(ReauthenticateAsync, () => CanView && !IsBusy && Snapshot is not null && Reauthentication is not null);
        DisconnectCommand = Command(DisconnectAsync, () => CanMutate && Snapshot is { HasActiveSession: true });
        DeleteSessionCommand = Command(DeleteSessionAsync, () => CanMutate && CanUseWhatsAppSessions && SelectedWhatsAppSession is not null);
        _authorization.Changed += (_, _) => Notify();
        Onboarding = new WhatsAppOnboardingModel(this);
    }

    public IProviderSignInDialog? Reauthentication { get; init; }
    public WhatsAppOnboardingModel Onboarding { get; }
    public ProviderManagementSnapshot? Snapshot { get => _snapshot; private set { _snapshot = value; Notify(); } }
    public ObservableCollection<ProviderWhatsAppSession> WhatsAppSessions { get; } = [];
    public ObservableCollection<WhatsAppDeviceRouteRow> DeviceRoutes { get; } = [];
    public IReadOnlyList<RouteDestinationOption> RouteDestinationOptions { get; }
    public ProviderWhatsAppSession? SelectedWhatsAppSession { get => _selectedSession; set { _selectedSession = value; Notify(); } }
    public bool CanView => _authorization.Authorize(OperationalOperation.ManageProvider).Allowed;
    public bool CanMutate => CanView && !IsBusy && Snapshot is not null;
    public bool CanEditConnection => CanMutate;
    public bool CanUseWhatsAppSessions => Snapshot is { HasActiveSession: true, IsEnabled: true };
    public bool HasDeviceCatalog => IsLoaded && CatalogError is null && CanUseWhatsAppSessions;
    public bool IsBusy { get => _busy; private set { _busy = value; Notify(); } }
    public bool IsLoaded => _loaded;
    public bool AuthenticationExpired => _authExpired;
    /// <summary>
    /// Set when a session creation could not be confirmed; the next successful read clears it.
    /// </summary>
    public bool RequiresReadback => _requiresReadback;
    public string? CatalogError => _catalogError;
    public string? ErrorMessage { get => _error; private set { _error = value; Notify(); } }
    public ImageSource? QrImage => _qrImage;
    public int AuthenticationVersion { get; private set; }
    public int AccountSaveVersion { get; private set; }
    public int SessionCreateVersion { get; private set; }
    public int RouteSaveVersion { get; private set; }
    public string BaseUrl { get => _baseUrl; set { _baseUrl = value ?? string.Empty; Notify(); } }
    public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; Notify(); } }
    public string NewSessionName { get => _newSessionName; set { _newSessionName = value ?? string.Empty; Notify(); } }
    public bool NewSessionWebhookEnabled { get => _newSessionWebhook; set { _newSessionWebhook = value; Notify(); } }
    public string RouteOperationCode { get => _routeOperationCode; set { _routeOperationCode = value ?? string.Empty; Notify(); } }
    public string RouteBranchScope { get => _routeBranchScope; set { _routeBranchScope = value ?? string.Empty; Notify(); } }
    public RouteDestinationOption SelectedRouteDestination { get => _selectedDestination; set { _selectedDestination = value; Notify(); } }
    public int RoutePriority { get; set; } = 100;
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand CreateWhatsAppSessionCommand { get; }
    public AsyncRelayCommand ReauthenticateCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand DeleteSessionCommand { get; }
    public event EventHandler<ProviderQrDisplayEventArgs>? QrDisplayRequested;

    public Task EnsureLoadedAsync(CancellationToken ct = default) => _loaded ? Task.CompletedTask : LoadAsync(ct);
    public Task RefreshForOnboardingAsync() => LoadAsync(CancellationToken.None);
    public void ResumePresentation() => _suspended = false;
    public void SuspendPresentation() { _suspended = true; DismissQr(); }
    public void DismissQr() { _qrImage = null; Notify(); }
    public bool CanSaveRouteFor(Guid sessionId) => CanMutate && WhatsAppSessions.Any(session => session.Id == sessionId);

    private async Task LoadAsync(CancellationToken ct)
    {
        if (!CanView || IsBusy) return;
        IsBusy = true;
        _catalogError = null;
        try
        {
            var snapshot = await _store.ReadAsync(ct).ConfigureAwait(true);
            _baseUrl = snapshot?.BaseUrl ?? string.Empty;
            _isEnabled = snapshot?.IsEnabled ?? false;
            Snapshot = snapshot;
            var selected = SelectedWhatsAppSession?.Id;
            WhatsAppSessions.Clear();
            DeviceRoutes.Clear();
            if (snapshot is not null && CanUseWhatsAppSessions)
            {
                var sessions = await _sessions.Create(snapshot.BaseUrl).GetSessionsAsync(ct).ConfigureAwait(true);
                foreach (var session in sessions) WhatsAppSessions.Add(session);
                _selectedSession = WhatsAppSessions.FirstOrDefault(session => session.Id == selected) ?? WhatsAppSessions.FirstOrDefault();
                await _devices.SynchronizeAsync(snapshot.ProviderAccountId, sessions, ct).ConfigureAwait(true);
                foreach (var route in await _devices.ReadRoutesAsync(snapshot.ProviderAccountId, ct).ConfigureAwait(true))
                    DeviceRoutes.Add(route);
            }
            _authExpired = false;
            _requiresReadback = false;
            ErrorMessage = null;
        }
        catch (ProviderAuthenticationException) { _authExpired = true; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _catalogError = Failure(ex, "Provider.Load", "PROVIDER_CATALOG_READ_FAILED", "تعذر قراءة حساب المزود وجلسات WhatsApp.");
        }
        finally
        {
            _loaded = true;
            IsBusy = false;
        }
    }

    private async Task SaveAccountAsync()
    {
        if (Snapshot is not { } snapshot) return;
        await RunAsync("Provider.SaveAccount", "PROVIDER_ACCOUNT_SAVE_FAILED", "تعذر حفظ إعدادات الاتصال.", async () =>
        {
            var result = await _store.UpdateAccountAsync(
                new UpdateProviderAccountCommand(snapshot.ProviderAccountId, BaseUrl.Trim(), IsEnabled, snapshot.RowVersion),
                CancellationToken.None).ConfigureAwait(true);
            if (result.ConcurrencyConflict) throw new InvalidOperationException("تغيّرت إعدادات الاتصال من مكان آخر؛ حدّث الصفحة ثم أعد الحفظ.");
            AccountSaveVersion++;
        }).ConfigureAwait(true);
        await LoadAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Only a confirmed session counts as created, so a rejected or uncertain one leaves the page's
    /// editor open with its error or the readback note.
    /// </summary>
    private async Task CreateSessionAsync()
    {
        if ((await CreateSessionForOnboardingAsync(NewSessionName).ConfigureAwait(true)).State == ProviderSessionCreationState.Confirmed)
            SessionCreateVersion++;
        Notify();
    }

    /// <summary>
    /// Confirmed only when the gateway returned the new session; a rejection is final, and any
    /// other failure leaves the outcome uncertain until the catalog is read back.
    /// </summary>
    public async Task<ProviderSessionCreationResult> CreateSessionForOnboardingAsync(string name)
    {
        if (Snapshot is not { } snapshot || !CanMutate || string.IsNullOrWhiteSpace(name))
            return new(ProviderSessionCreationState.NotIssued);
        IsBusy = true;
        ProviderSessionCreationResult result;
        try
        {
            var client = _sessions.Create(snapshot.BaseUrl);
            var session = NewSessionWebhookEnabled && client is IWhatsAppProviderSessionReceptionClient reception
                ? await reception.CreateSessionAsync(name.Trim(), true, true, CancellationToken.None).ConfigureAwait(true)
                : await client.CreateSessionAsync(name.Trim(), true, CancellationToken.None).ConfigureAwait(true);
            result = session is null || session.Id == Guid.Empty
                ? new(ProviderSessionCreationState.Uncertain)
                : new(ProviderSessionCreationState.Confirmed, session.Id);
        }
        catch (ProviderSessionOperationException ex)
        {
            ErrorMessage = Failure(ex, "Provider.CreateSession", "PROVIDER_SESSION_CREATE_REJECTED", "رفض المزود إنشاء جلسة WhatsApp.");
            result = new(ProviderSessionCreationState.Rejected);
        }
        catch (Exception ex)
        {
            ErrorMessage = Failure(ex, "Provider.CreateSession", "PROVIDER_SESSION_CREATE_UNCERTAIN", "لم يتأكد إنشاء جلسة WhatsApp؛ حدّث القائمة قبل المحاولة مرة أخرى.");
            result = new(ProviderSessionCreationState.Uncertain);
        }
        finally { IsBusy = false; }
        await LoadAsync(CancellationToken.None).ConfigureAwait(true);
        _requiresReadback = result.State == ProviderSessionCreationState.Uncertain;
        Notify();
        return result;
    }

    public async Task LoadQrForOnboardingAsync()
    {
        if (_suspended || IsBusy || Snapshot is not { } snapshot || SelectedWhatsAppSession is not { } session) return;
        IsBusy = true;
        try
        {
            var qr = await _sessions.Create(snapshot.BaseUrl).GetQrAsync(session.Id.ToString("D"), CancellationToken.None).ConfigureAwait(true);
            _qrImage = ToImage(qr.Image);
            ErrorMessage = _qrImage is null ? qr.Error ?? ProviderText.ConnectionCheckFailed : null;
        }
        catch (ProviderAuthenticationException) { _authExpired = true; }
        catch (Exception ex)
        {
            _qrImage = null;
            ErrorMessage = Failure(ex, "Provider.LoadQr", "PROVIDER_QR_READ_FAILED", "تعذر تحميل رمز QR.");
        }
        finally { IsBusy = false; }
        if (_qrImage is { } image && CaptureConnectionProbe() is { } probe)
            QrDisplayRequested?.Invoke(this, new(session.Name ?? string.Empty, session.Status ?? string.Empty, image, probe));
    }

    /// <summary>
    /// Null without an account or a selected session.
    /// </summary>
    public Func<CancellationToken, Task<bool>>? CaptureConnectionProbe()
    {
        if (Snapshot is not { } snapshot || SelectedWhatsAppSession is not { } session) return null;
        var baseUrl = snapshot.BaseUrl;
        var id = session.Id.ToString("D");
        return ct => _sessions.Create(baseUrl).IsConnectedAsync(id, ct);
    }

    /// <summary>
    /// Adds a route, or with an existing route updates that one (checked against its row version).
    /// </summary>
    public async Task SaveRouteForSessionAsync(Guid sessionId, CancellationToken ct, WhatsAppDeviceRouteRow? route = null)
    {
        if (!CanSaveRouteFor(sessionId) || Snapshot is not { } snapshot) return;
        await RunAsync("Provider.SaveRoute", "PROVIDER_ROUTE_SAVE_FAILED", "تعذر حفظ مسار الإرسال.", async () =>
        {
            if (!await _devices.SaveRouteAsync(new SaveWhatsAppDeviceRouteCommand(snapshot.ProviderAccountId, sessionId,
                RouteOperationCode.Trim(), RouteBranchScope.Trim(), SelectedRouteDestination.Value, RoutePriority,
                route?.DeviceRouteId, route?.RowVersion), ct).ConfigureAwait(true))
                throw new InvalidOperationException(RouteConflict);
            RouteSaveVersion++;
        }).ConfigureAwait(true);
        await LoadAsync(ct).ConfigureAwait(true);
    }

    public async Task DeleteRouteAsync(WhatsAppDeviceRouteRow route)
    {
        if (!CanMutate || Snapshot is not { } snapshot
            || !await _dialogs.ConfirmAsync(ProviderText.Routes, "سيُحذف مسار الإرسال المحدد.").ConfigureAwait(true))
            return;
        await RunAsync("Provider.DeleteRoute", "PROVIDER_ROUTE_DELETE_FAILED", "تعذر حذف مسار الإرسال.", async () =>
        {
            if (!await _devices.DeleteRouteAsync(snapshot.ProviderAccountId, route.DeviceRouteId, route.RowVersion, CancellationToken.None).ConfigureAwait(true))
                throw new InvalidOperationException(RouteConflict);
        }).ConfigureAwait(true);
        await LoadAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private const string RouteConflict = "تغيّر المسار من مكان آخر أو يوجد مسار بالمفتاح نفسه؛ حدّث الصفحة ثم أعد المحاولة.";

    private async Task DeleteSessionAsync()
    {
        if (Snapshot is not { } snapshot || SelectedWhatsAppSession is not { } session
            || !await _dialogs.ConfirmAsync(ProviderText.DeleteSession, ReplacementText.ProviderDeleteSessionPrompt).ConfigureAwait(true))
            return;
        await RunAsync("Provider.DeleteSession", "PROVIDER_SESSION_DELETE_FAILED", "تعذر حذف جلسة WhatsApp.", async () =>
        {
            if (!await _sessions.Create(snapshot.BaseUrl).DeleteAsync(session.Id.ToString("D"), CancellationToken.None).ConfigureAwait(true))
                throw new InvalidOperationException("لم يحذف المزود جلسة WhatsApp؛ حدّث القائمة ثم أعد المحاولة.");
        }).ConfigureAwait(true);
        await LoadAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private async Task ReauthenticateAsync()
    {
        if (Reauthentication is null || Snapshot is not { } snapshot) return;
        if (!await Reauthentication.ShowAsync(snapshot, CancellationToken.None).ConfigureAwait(true)) return;
        AuthenticationVersion++;
        _authExpired = false;
        await LoadAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private async Task DisconnectAsync()
    {
        if (Snapshot is not { } snapshot
            || !await _dialogs.ConfirmAsync(ProviderText.SignOut, "سيُحذف تسجيل الدخول المحفوظ لهذا الحساب، ويلزم تسجيل الدخول مجددًا.").ConfigureAwait(true))
            return;
        await RunAsync("Provider.Disconnect", "PROVIDER_SIGN_OUT_FAILED", "تعذر تسجيل الخروج من المزود.",
            () => _store.ClearSessionAsync(snapshot.ProviderAccountId, CancellationToken.None)).ConfigureAwait(true);
        AuthenticationVersion++;
        await LoadAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private async Task RunAsync(string operation, string code, string message, Func<Task> action)
    {
        IsBusy = true;
        try
        {
            await action().ConfigureAwait(true);
            ErrorMessage = null;
        }
        catch (InvalidOperationException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex) { ErrorMessage = Failure(ex, operation, code, message); }
        finally { IsBusy = false; }
    }

    private string Failure(Exception ex, string operation, string code, string message)
        => DesktopUiFailureReporter.Capture(_logger, ex, operation, code, message, "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;

    private AsyncRelayCommand Command(Func<Task> execute, Func<bool> canExecute)
        => new(execute, canExecute, _authorization, OperationalOperation.ManageProvider,
            decision => ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.ManageProvider, decision).DisplayText);

    /// <summary>
    /// The gateway sends the QR as base64 PNG, with or without a data-URI prefix.
    /// </summary>
    private static ImageSource? ToImage(string? image)
    {
        if (string.IsNullOrWhiteSpace(image)) return null;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]));
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        foreach (var command in new[] { RefreshCommand, SaveCommand, CreateWhatsAppSessionCommand, ReauthenticateCommand, DisconnectCommand, DeleteSessionCommand })
            command?.RaiseCanExecuteChanged();
    }
}
