/*
 * Drives the login form. It validates the provider URL, user name and password, calls the provider
 * login use case, and on success saves or clears stored credentials according to
 * RememberCredentials before raising LoginSucceeded. At construction, saved credentials are copied
 * from the optional store straight into the backing fields. The saved password is held until
 * TakeRememberedPassword hands it out once. Failures become ErrorMessage or StatusMessage text
 * built by DesktopUiFailureReporter, and provider or unexpected failures also open a warning
 * dialog. IsBusy stops a second login from starting while one runs.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Provider;
using Cyrilia.WhatsApp.Desktop.Services;
using System.Runtime.CompilerServices;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class LoginViewModel : INotifyPropertyChanged
{
    private readonly ProviderLoginUseCase _loginUseCase;
    private readonly ILoginCredentialStore? _credentialStore;
    private readonly IUserDialogService _dialogs;
    private readonly ILogger<LoginViewModel> _logger;
    private string _baseUrl;
    private string _userName = string.Empty;
    private bool _isBusy;
    private string? _errorMessage;
    private string? _statusMessage;
    /// <summary>
    /// Password loaded from the store. It is kept only until TakeRememberedPassword reads it.
    /// </summary>
    private string? _rememberedPassword;
    private bool _rememberCredentials;
    private bool _hasSavedCredentials;

    public LoginViewModel(
        ProviderLoginUseCase loginUseCase,
        string defaultBaseUrl,
        ILoginCredentialStore? credentialStore = null,
        ILogger<LoginViewModel>? logger = null,
        IUserDialogService? dialogs = null)
    {
        _loginUseCase = loginUseCase;
        _credentialStore = credentialStore;
        // Null-object defaults let later code call _dialogs and _logger without null checks.
        _dialogs = dialogs ?? NullUserDialogService.Instance;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<LoginViewModel>.Instance;
        // A null default becomes empty text, and saved credentials loaded next override it.
        _baseUrl = defaultBaseUrl?.Trim() ?? string.Empty;
        // No handler can be attached yet, so the raw field writes in LoadSavedCredentials raise
        // nothing. Bindings read the values when they first attach.
        LoadSavedCredentials();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LoginSucceeded;

    public string BaseUrl { get => _baseUrl; set => SetField(ref _baseUrl, value); }
    public string UserName { get => _userName; set => SetField(ref _userName, value); }
    public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }
    public string? ErrorMessage { get => _errorMessage; private set => SetField(ref _errorMessage, value); }
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    public bool RememberCredentials { get => _rememberCredentials; set => SetField(ref _rememberCredentials, value); }
    public bool HasSavedCredentials { get => _hasSavedCredentials; private set => SetField(ref _hasSavedCredentials, value); }

    /// <summary>
    /// Returns the loaded password and forgets it, so a second call returns null. The password
    /// never sits in a bindable property.
    /// </summary>
    public string? TakeRememberedPassword()
    {
        var password = _rememberedPassword;
        _rememberedPassword = null;
        return password;
    }

    /// <summary>
    /// The store is cleared first. If that throws, the local fields and flags stay as they were and
    /// only ErrorMessage is set.
    /// </summary>
    public void ForgetSavedCredentials()
    {
        try
        {
            _credentialStore?.Clear();
            _rememberedPassword = null;
            RememberCredentials = false;
            HasSavedCredentials = false;
            UserName = string.Empty;
            StatusMessage = "تم حذف بيانات الدخول المحفوظة من Windows Credential Manager.";
            ErrorMessage = null;
        }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.ForgetCredentials",
                "CREDENTIAL_CLEAR_FAILED",
                "تعذر حذف بيانات الدخول المحفوظة من Windows Credential Manager.",
                "أغلق التطبيق وأعد المحاولة أو راجع صلاحيات المستخدم.").DisplayText;
        }
    }

    /// <summary>
    /// Checks run in the order URL, user name, password and stop at the first failure with a plain
    /// message. IsBusy is raised only after all three pass.
    /// </summary>
    public async Task LoginAsync(string password, CancellationToken cancellationToken)
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        StatusMessage = null;
        if (!TryNormalizeBaseUrl(BaseUrl, out var normalizedBaseUrl))
        {
            ErrorMessage = "أدخل رابط مزود كاملًا يبدأ بـ http:// أو https://.";
            return;
        }

        if (string.IsNullOrWhiteSpace(UserName))
        {
            ErrorMessage = "أدخل اسم المستخدم.";
            return;
        }

        // The password is only checked for null or empty, so a whitespace-only password is passed
        // on. The user name, by contrast, must contain non-whitespace.
        if (string.IsNullOrEmpty(password))
        {
            ErrorMessage = "أدخل كلمة المرور.";
            return;
        }

        IsBusy = true;
        StatusMessage = "جاري تسجيل الدخول...";
        try
        {
            // The untrimmed UserName is sent to the provider, while the trimmed name is what gets
            // saved.
            var result = await _loginUseCase.ExecuteAsync(
                "Belritra",
                normalizedBaseUrl,
                UserName,
                password,
                cancellationToken).ConfigureAwait(true);
            if (!result.Success)
            {
                // The failure code becomes a log reason such as LOGIN_401, or LOGIN_FAILED for
                // missing or unusual codes.
                var reasonCode = "LOGIN_" + SafeReasonCode(result.FailureCode);
                ErrorMessage = DesktopUiFailureReporter.ExpectedFailure(
                    _logger,
                    "Login.Provider",
                    reasonCode,
                    BuildLoginFailureMessage(result),
                    result.FailureCode?.Trim() == "403" ? "تواصل مع مسؤول خدمة الإرسال لمراجعة إمكانية الدخول بهذا الحساب." : "تحقق من تشغيل الخدمة والرابط وبيانات الدخول ثم أعد المحاولة.").DisplayText;
                StatusMessage = null;
                _dialogs.ShowWarning("تعذر تسجيل الدخول", ErrorMessage);
                return;
            }

            var company = result.Customer?.CompanyName;
            StatusMessage = !string.IsNullOrEmpty(company) ? "تم تسجيل الدخول — " + company : "تم تسجيل الدخول.";
            // Credentials are stored only after a successful login, with the normalized URL and
            // trimmed user name, and before LoginSucceeded listeners run.
            PersistCredentialPreference(normalizedBaseUrl, UserName.Trim(), password);
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation through the caller's token ends quietly with no error. An
            // OperationCanceledException from any other source falls to the general handler below.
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
            IsBusy = false;
        }
    }

    /// <summary>
    /// Known codes are matched after trimming and upper-casing, so " timeout " picks the timeout
    /// text. An unknown code picks one of two generic texts depending on whether Description is
    /// blank; the description itself is never shown.
    /// </summary>
    private static string BuildLoginFailureMessage(ProviderLoginUseCaseResult result)
    {
        return result.FailureCode?.Trim().ToUpperInvariant() switch
        {
            "HTTP" => "تعذر الاتصال بخدمة المزود. تأكد من تشغيل الخدمة وصحة الرابط واتصال الشبكة، ثم حاول مرة أخرى.",
            "TIMEOUT" => "انتهت مهلة الاتصال بخدمة المزود. تحقق من الشبكة وحالة الخدمة، ثم حاول مرة أخرى.",
            "JSON" or "INVALID_TOKEN_RESPONSE" => "استجابت خدمة المزود بصيغة غير متوقعة. تحقق من الرابط وإصدار الخدمة، ثم حاول مرة أخرى.",
            "400" or "401" => "تعذر تسجيل الدخول إلى خدمة الإرسال. تحقق من اسم المستخدم وكلمة المرور، ثم حاول مرة أخرى. إذا استمرت المشكلة، تواصل مع مسؤول الخدمة.",
            "403" => "لم تسمح خدمة الإرسال لحسابك بتسجيل الدخول. تواصل مع مسؤول الخدمة لمراجعة إمكانية الدخول بهذا الحساب.",
            _ when string.IsNullOrWhiteSpace(result.Description) => "تعذر تسجيل الدخول إلى مزود الخدمة. تحقق من البيانات وحالة الخدمة، ثم حاول مرة أخرى.",
            _ => "رفض مزود الخدمة تسجيل الدخول. تحقق من البيانات وحالة الخدمة، ثم حاول مرة أخرى.",
        };
    }

    /// <summary>
    /// A null result means nothing is saved, so the defaults stay. Values go to backing fields, so
    /// no PropertyChanged is raised, and the URL and user name are trimmed here.
    /// </summary>
    private void LoadSavedCredentials()
    {
        if (_credentialStore is null)
        {
            return;
        }

        try
        {
            var saved = _credentialStore.Load();
            if (saved is null)
            {
                return;
            }

            _baseUrl = saved.BaseUrl.Trim();
            _userName = saved.UserName.Trim();
            _rememberedPassword = saved.Password;
            _rememberCredentials = true;
            _hasSavedCredentials = true;
        }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.LoadCredentials",
                "CREDENTIAL_LOAD_FAILED",
                "تعذر تحميل بيانات الدخول المحفوظة.",
                "أدخل بيانات الدخول يدويًا أو احذف الاعتماد المحفوظ.").DisplayText;
        }
    }

    /// <summary>
    /// With RememberCredentials on, this login overwrites the stored entry; with it off, any stored
    /// entry is removed. A store failure only replaces StatusMessage, because the login has already
    /// succeeded.
    /// </summary>
    private void PersistCredentialPreference(string normalizedBaseUrl, string userName, string password)
    {
        if (_credentialStore is null)
        {
            return;
        }

        try
        {
            if (RememberCredentials)
            {
                _credentialStore.Save(new SavedLoginCredentials(normalizedBaseUrl, userName, password));
                HasSavedCredentials = true;
            }
            else
            {
                _credentialStore.Clear();
                HasSavedCredentials = false;
            }
        }
        catch (Exception exception)
        {
            StatusMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Login.SaveCredentials",
                "CREDENTIAL_SAVE_FAILED",
                "تم تسجيل الدخول، لكن تعذر حفظ بيانات الدخول.",
                "تابع العمل وأدخل البيانات يدويًا في المرة القادمة.").DisplayText;
        }
    }

    /// <summary>
    /// Trims spaces and trailing slashes, then accepts only absolute http or https URIs that have a
    /// host. A relative path or another scheme returns false. normalized is still assigned when the
    /// check fails.
    /// </summary>
    private static bool TryNormalizeBaseUrl(string? value, out string normalized)
    {
        normalized = value?.Trim().TrimEnd('/') ?? "";
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrWhiteSpace(uri.Host);
    }

    /// <summary>
    /// Keeps upper-cased codes of at most 24 letters, digits or underscores; anything else becomes
    /// FAILED. For example, " 401 " gives "401", while "4.01" or a blank value gives "FAILED".
    /// </summary>
    private static string SafeReasonCode(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "FAILED" : value.Trim().ToUpperInvariant();
        return normalized.Length <= 24 && normalized.All(c => char.IsLetterOrDigit(c) || c == '_')
            ? normalized
            : "FAILED";
    }

    /// <summary>
    /// Raises PropertyChanged only when the value differs under the type's default equality, and
    /// reports whether it changed.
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
