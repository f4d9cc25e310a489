/*
 * Drives the login screen. The constructor loads any saved credentials for the starting endpoint.
 * LoginAsync then validates the endpoint, the user name and the password in that order. It calls
 * the login use case with the normalized address, and on success it stores or clears the
 * remembered credentials before raising LoginSucceeded. Credential storage is either one fixed
 * store or a factory that yields a store per normalized endpoint address. Every bindable property
 * goes through SetField, so the view is notified only on real changes, and failures become display
 * text through the shared failure reporter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Provider;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Observability;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Login screen view model. Validates required fields, invokes the shared
/// Belritra login use case and notifies the host when sign-in succeeds. The
/// credentials are only saved when the user asks to remember them.
/// </summary>
public sealed class LoginViewModel : INotifyPropertyChanged
{
    private readonly ProviderLoginUseCase _loginUseCase;
    /// <summary>
    /// Single store used for every endpoint when no factory is supplied; it is ignored once a
    /// factory exists.
    /// </summary>
    private readonly ILoginCredentialStore? _credentialStore;
    /// <summary>
    /// When set, produces a store for a normalized endpoint address, so credentials are kept per
    /// endpoint; it takes precedence over the fixed store.
    /// </summary>
    private readonly Func<string, ILoginCredentialStore>? _credentialStoreFactory;
    private readonly IUserDialogService _dialogs;
    private readonly ILogger<LoginViewModel> _logger;
    /// <summary>
    /// When true, the configured endpoint wins over a saved one: a saved credential for another
    /// endpoint is neither loaded nor overwritten.
    /// </summary>
    private readonly bool _preferConfiguredEndpoint;
    /// <summary>
    /// Set while loading when the saved credential belongs to a different endpoint than the
    /// configured one; while set, a successful login leaves the store untouched. Only
    /// ForgetSavedCredentials resets it.
    /// </summary>
    private bool _preserveUnrelatedCredential;
    private string _baseUrl;
    private string _userName;
    private bool _isBusy;
    private string? _errorMessage;
    private string? _statusMessage;
    /// <summary>
    /// Saved password held until TakeRememberedPassword hands it out once.
    /// </summary>
    private string? _rememberedPassword;
    private bool _rememberCredentials;
    private bool _hasSavedCredentials;

    /// <summary>
    /// Convenience overload that chains to the full constructor with no store factory.
    /// </summary>
    public LoginViewModel(
        ProviderLoginUseCase loginUseCase,
        string defaultBaseUrl,
        ILoginCredentialStore? credentialStore = null,
        ILogger<LoginViewModel>? logger = null,
        IUserDialogService? dialogs = null,
        bool preferConfiguredEndpoint = false)
        : this(loginUseCase, defaultBaseUrl, credentialStore, logger, dialogs, preferConfiguredEndpoint, null)
    {
    }

    public LoginViewModel(
        ProviderLoginUseCase loginUseCase,
        string defaultBaseUrl,
        ILoginCredentialStore? credentialStore,
        ILogger<LoginViewModel>? logger,
        IUserDialogService? dialogs,
        bool preferConfiguredEndpoint,
        Func<string, ILoginCredentialStore>? credentialStoreFactory)
    {
        _loginUseCase = loginUseCase;
        _credentialStore = credentialStore;
        _credentialStoreFactory = credentialStoreFactory;
        // Null-object defaults for dialogs and logging let the rest of the class call them without
        // null checks.
        _dialogs = dialogs ?? NullUserDialogService.Instance;
        _logger = logger ?? NullLogger<LoginViewModel>.Instance;
        _preferConfiguredEndpoint = preferConfiguredEndpoint;
        // A null default address becomes an empty string, which later fails URL validation instead
        // of throwing.
        _baseUrl = defaultBaseUrl?.Trim() ?? string.Empty;
        _userName = string.Empty;
        // Runs last because it reads _baseUrl and the store fields assigned above, and it may
        // replace the address and user name with saved values.
        LoadSavedCredentials();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised only after the login use case confirms success.</summary>
    public event EventHandler? LoginSucceeded;

    public string BaseUrl
    {
        get => _baseUrl;
        set => SetField(ref _baseUrl, value);
    }

    public string UserName
    {
        get => _userName;
        set => SetField(ref _userName, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool RememberCredentials
    {
        get => _rememberCredentials;
        set => SetField(ref _rememberCredentials, value);
    }

    public bool HasSavedCredentials
    {
        get => _hasSavedCredentials;
        private set => SetField(ref _hasSavedCredentials, value);
    }

    /// <summary>
    /// One-shot handoff: the first call returns the saved password and clears it, so later calls
    /// return null.
    /// </summary>
    public string? TakeRememberedPassword()
    {
        var password = _rememberedPassword;
        _rememberedPassword = null;
        return password;
    }

    public void ForgetSavedCredentials()
    {
        try
        {
            // With a factory, the store is chosen by the current BaseUrl. If that address does not
            // normalize, no store is found and nothing is cleared, yet the screen state below is
            // still reset.
            GetCredentialStore(BaseUrl)?.Clear();
            _preserveUnrelatedCredential = false;
            _rememberedPassword = null;
            RememberCredentials = false;
            HasSavedCredentials = false;
            UserName = string.Empty;
            StatusMessage = Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.CredentialsForgotten;
            ErrorMessage = null;
        }
        catch (Exception exception)
        {
            // If clearing throws, the reset steps above are skipped, so the remembered state stays
            // as it was and only the error is shown.
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.ForgetCredentials",
                "CREDENTIAL_CLEAR_FAILED",
                Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.ForgetFailed,
                "أغلق التطبيق وأعد المحاولة أو راجع صلاحيات المستخدم.").DisplayText;
        }
    }

    public async Task LoginAsync(string? password, CancellationToken cancellationToken)
    {
        // Ignores a second call while one login is running, so requests never overlap.
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        StatusMessage = null;
        // Checks run in the order address, user name, password; the first failure sets
        // ErrorMessage and returns before IsBusy is raised.
        if (!TryNormalizeBaseUrl(BaseUrl, out var normalizedBaseUrl))
        { ErrorMessage = "أدخل رابط مزود كاملًا يبدأ بـ http:// أو https://."; return; }
        if (string.IsNullOrWhiteSpace(UserName)) { ErrorMessage = "أدخل اسم المستخدم."; return; }
        // The password is only checked for null or empty, so a whitespace-only password is passed
        // on to the use case.
        if (string.IsNullOrEmpty(password)) { ErrorMessage = "أدخل كلمة المرور."; return; }

        IsBusy = true;
        StatusMessage = "جاري تسجيل الدخول...";
        try
        {
            // Resumes on the captured context, if any, so the property changes that follow run
            // where the caller awaited. The untrimmed UserName is sent here, while the trimmed
            // form is what gets stored.
            var result = await _loginUseCase.ExecuteAsync(
                "Belritra", normalizedBaseUrl, UserName, password!, cancellationToken)
                .ConfigureAwait(true);

            // A cancellation that arrives after the use case returns still drops the result: no
            // credentials are saved and LoginSucceeded is not raised.
            if (cancellationToken.IsCancellationRequested)
            {
                StatusMessage = null;
                return;
            }

            if (!result.Success)
            {
                // The failure code is reduced to a bounded token, e.g. "403" gives LOGIN_403,
                // while null or "bad code!" gives LOGIN_FAILED.
                var reason = "LOGIN_" + SafeReasonCode(result.FailureCode);
                // Only a failure code of 403 after trimming selects the alternate advice text;
                // every other code gets the general advice.
                ErrorMessage = DesktopUiFailureReporter.ExpectedFailure(
                    _logger, "Login.Provider", reason, BuildLoginFailureMessage(result),
                    result.FailureCode?.Trim() == "403"
                        ? "تواصل مع مسؤول خدمة الإرسال لمراجعة إمكانية الدخول بهذا الحساب."
                        : "تحقق من تشغيل الخدمة والرابط وبيانات الدخول ثم أعد المحاولة.").DisplayText;
                StatusMessage = null;
                _dialogs.ShowWarning("تعذر تسجيل الدخول", ErrorMessage);
                return;
            }

            var company = result.Customer?.CompanyName;
            StatusMessage = company is { Length: > 0 } ? $"تم تسجيل الدخول — {company}" : "تم تسجيل الدخول.";
            // Credentials are persisted before LoginSucceeded fires, so a host reacting to the
            // event sees the updated HasSavedCredentials. A save failure is handled inside and
            // does not stop the event.
            PersistCredentialPreference(normalizedBaseUrl, UserName.Trim(), password!);
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this call's own token counts as a quiet cancel; any other
            // OperationCanceledException falls to the general handler below and is shown as a
            // failure.
            StatusMessage = null;
        }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.Provider",
                "LOGIN_UNEXPECTED_FAILURE",
                "تعذر إكمال تسجيل الدخول. تحقق من الاتصال والإعدادات.",
                "تحقق من تشغيل الخدمة وصحة الرابط ثم أعد المحاولة.").DisplayText;
            StatusMessage = null;
            _dialogs.ShowWarning("تعذر تسجيل الدخول", ErrorMessage);
        }
        finally
        {
            // Cleared on every path, so the screen unlocks after success, failure or cancellation.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Matches the trimmed, upper-cased failure code, so " http " and "HTTP" pick the same case.
    /// Null or unlisted codes reach the last branch, which chooses between two texts only by
    /// whether Description has text; the description itself is not shown.
    /// </summary>
    private static string BuildLoginFailureMessage(ProviderLoginUseCaseResult result) =>
        result.FailureCode?.Trim().ToUpperInvariant() switch
        {
            "HTTP" => "تعذر الاتصال بخدمة المزود. تأكد من تشغيل الخدمة وصحة الرابط واتصال الشبكة، ثم حاول مرة أخرى.",
            "TIMEOUT" => "انتهت مهلة الاتصال بخدمة المزود. تحقق من الشبكة وحالة الخدمة، ثم حاول مرة أخرى.",
            "JSON" or "INVALID_TOKEN_RESPONSE" => "استجابت خدمة المزود بصيغة غير متوقعة. تحقق من الرابط وإصدار الخدمة، ثم حاول مرة أخرى.",
            "400" or "401" => "تعذر تسجيل الدخول إلى خدمة الإرسال. تحقق من اسم المستخدم وكلمة المرور، ثم حاول مرة أخرى. إذا استمرت المشكلة، تواصل مع مسؤول الخدمة.",
            "403" => "لم تسمح خدمة الإرسال لحسابك بتسجيل الدخول. تواصل مع مسؤول الخدمة لمراجعة إمكانية الدخول بهذا الحساب.",
            _ => string.IsNullOrWhiteSpace(result.Description)
                ? "تعذر تسجيل الدخول إلى مزود الخدمة. تحقق من البيانات وحالة الخدمة، ثم حاول مرة أخرى."
                : "رفض مزود الخدمة تسجيل الدخول. تحقق من البيانات وحالة الخدمة، ثم حاول مرة أخرى."
        };

    private void LoadSavedCredentials()
    {
        // Without any store there is nothing to load.
        if (_credentialStore is null && _credentialStoreFactory is null)
        {
            return;
        }

        try
        {
            // The store is looked up by the starting BaseUrl; with a factory, an address that does
            // not normalize yields no store and loading stops.
            var saved = GetCredentialStore(BaseUrl)?.Load();
            if (saved is null)
            {
                return;
            }

            // When the configured endpoint is preferred and the saved one differs, or either
            // address fails to parse, the saved entry is left alone and flagged so that later
            // logins do not overwrite it.
            if (_preferConfiguredEndpoint && !SameEndpoint(_baseUrl, saved.BaseUrl))
            {
                _preserveUnrelatedCredential = true;
                return;
            }

            // Otherwise the saved address replaces the default one.
            if (!_preferConfiguredEndpoint)
            {
                _baseUrl = saved.BaseUrl.Trim();
            }

            // Fields are written directly instead of through the properties, so no PropertyChanged
            // is raised during construction.
            _userName = saved.UserName.Trim();
            _rememberedPassword = saved.Password;
            _rememberCredentials = true;
            _hasSavedCredentials = true;
        }
        catch (Exception exception)
        {
            // A load failure leaves the defaults in place and puts the error on the screen from
            // the start.
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.LoadCredentials",
                "CREDENTIAL_LOAD_FAILED",
                "تعذر تحميل بيانات الدخول المحفوظة.",
                Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.SavedCredentialsAdvice).DisplayText;
        }
    }

    private static bool SameEndpoint(string configured, string saved)
    {
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var first) ||
            !Uri.TryCreate(saved, UriKind.Absolute, out var second))
        {
            return false;
        }

        return Uri.Compare(first, second, UriComponents.SchemeAndServer, UriFormat.UriEscaped,
                   StringComparison.OrdinalIgnoreCase) == 0 &&
               string.Equals(first.AbsolutePath.TrimEnd('/'), second.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal) &&
               string.Equals(first.Query, second.Query, StringComparison.Ordinal);
    }

    private void PersistCredentialPreference(string normalizedBaseUrl, string userName, string password)
    {
        // Without any store there is nothing to save or clear.
        if (_credentialStore is null && _credentialStoreFactory is null)
        {
            return;
        }
        // A saved credential for another endpoint is kept: nothing is saved or cleared, and the
        // status message replaces the success text.
        if (_preserveUnrelatedCredential)
        {
            StatusMessage = Cyrilia.WhatsApp.Desktop.Presentation.Startup.StartupText.UnrelatedCredentialPreserved;
            return;
        }

        try
        {
            // With a factory, the store is picked by the normalized address that was actually used
            // to log in.
            var store = GetCredentialStore(normalizedBaseUrl);
            if (store is null)
            {
                return;
            }
            // An unchecked box clears the store, so logging in without remembering removes
            // credentials saved earlier in that store.
            if (RememberCredentials)
            {
                store.Save(new SavedLoginCredentials(normalizedBaseUrl, userName, password));
                HasSavedCredentials = true;
            }
            else
            {
                store.Clear();
                HasSavedCredentials = false;
            }
        }
        catch (Exception exception)
        {
            // The login has already succeeded, so the failure goes to StatusMessage instead of
            // ErrorMessage and is also shown in a warning dialog.
            StatusMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.SaveCredentials",
                "CREDENTIAL_SAVE_FAILED",
                "تم تسجيل الدخول، لكن تعذر حفظ بيانات الدخول.",
                "تابع العمل وأدخل البيانات يدويًا في المرة القادمة.").DisplayText;
            _dialogs.ShowWarning(
                Cyrilia.WhatsApp.Desktop.Presentation.Startup.StartupText.RememberSaveFailedTitle,
                StatusMessage);
        }
    }

    /// <summary>
    /// The factory wins when present; it needs an address that normalizes and returns null
    /// otherwise. Without a factory, the fixed store is returned whatever the address.
    /// </summary>
    private ILoginCredentialStore? GetCredentialStore(string baseUrl)
    {
        if (_credentialStoreFactory is null)
        {
            return _credentialStore;
        }
        return TryNormalizeBaseUrl(baseUrl, out var normalized) ? _credentialStoreFactory(normalized) : null;
    }

    private static bool TryNormalizeBaseUrl(string value, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }
        normalized = uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + uri.Query + uri.Fragment;
        return true;
    }

    /// <summary>
    /// Keeps the trimmed, upper-cased code only if it has at most 24 characters, each a letter,
    /// digit or underscore; otherwise it becomes FAILED. Because char.IsLetterOrDigit is used,
    /// non-ASCII letters also pass.
    /// </summary>
    private static string SafeReasonCode(string? value)
    {
        var candidate = string.IsNullOrWhiteSpace(value) ? "FAILED" : value.Trim().ToUpperInvariant();
        return candidate.Length <= 24 && candidate.All(c => char.IsLetterOrDigit(c) || c == '_') ? candidate : "FAILED";
    }

    /// <summary>
    /// Assigns the value and raises PropertyChanged only when it differs under the default equality
    /// comparer; the property name comes from the calling member. Returns whether a change
    /// happened.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
