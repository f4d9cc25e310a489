/*
 * Hosts every page view model for the main window and tracks which section is shown. Navigation
 * goes through the authorization policy: Navigate maps the section to an operation, refuses it
 * with a notification, or switches Section and starts that page's lazy load without awaiting it.
 * The constructor subscribes ObserveError to a fixed set of page properties, and each new
 * non-blank message is copied, with an area label, into the single ErrorNotification.
 * ExpireOldErrorNotification clears that notification once it is eight hours old. When
 * authorization changes, the access notices and the navigate command are refreshed, and a section
 * that is no longer allowed falls back to the dashboard.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class ShellViewModel : INotifyPropertyChanged
{
    private ShellSection _section;
    private static readonly TimeSpan ErrorNotificationLifetime = TimeSpan.FromHours(8);
    private string? _errorNotification;
    /// <summary>
    /// Stamped by the ErrorNotification setter and read only by ExpireOldErrorNotification.
    /// </summary>
    private DateTime? _errorNotificationCreatedUtc;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly ILogger<ShellViewModel> _logger;

    public ShellViewModel(
        DashboardViewModel dashboard, ReportsViewModel reports, AccountsViewModel accounts,
        MessagesViewModel messages, TemplatesViewModel templates, AutoReplyViewModel autoReply,
        GroupsViewModel groups, SchedulerViewModel scheduler, DocumentsViewModel documents,
        ProviderViewModel provider, SettingsViewModel settings, UpdateViewModel updates,
        string? operatorName = null,
        IOperationalAuthorizationPolicy? authorization = null,
        ILogger<ShellViewModel>? logger = null,
        PublishedExchangeRatesViewModel? sourceExchangeRates = null,
        OutboxActionsViewModel? outboxActions = null,
        SourceHealthViewModel? sourceHealth = null)
    {
        Dashboard = dashboard;
        Reports = reports;
        Accounts = accounts;
        Messages = messages;
        Templates = templates;
        AutoReply = autoReply;
        Groups = groups;
        Scheduler = scheduler;
        Documents = documents;
        Provider = provider;
        Settings = settings;
        Updates = updates;
        OutboxActions = outboxActions!;
        SourceHealth = sourceHealth!;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _logger = logger ?? NullLogger<ShellViewModel>.Instance;
        // The fallback rates view model shares this shell's policy, so both answer authorization
        // the same way.
        SourceExchangeRates = sourceExchangeRates ?? new PublishedExchangeRatesViewModel(
            operatorName: "Operator",
            authorization: _authorization);
        // A null, empty or whitespace name gets the fixed label; any other name is trimmed.
        OperatorDisplayName = string.IsNullOrWhiteSpace(operatorName) ? "مستخدم الإدارة" : operatorName.Trim();
        NavigateCommand = new(Navigate, CanNavigate);
        // Clearing through the setter also drops the creation time, so an expired timer has
        // nothing left to clear.
        DismissErrorCommand = new(_ => ErrorNotification = null);
        _authorization.Changed += OnAuthorizationChanged;
        ObserveError("لوحة التحكم", Dashboard, nameof(Dashboard.ErrorMessage), () => Dashboard.ErrorMessage);
        ObserveError("التقارير والإحصائيات", Reports, nameof(Reports.ErrorMessage), () => Reports.ErrorMessage);
        // The false flag keeps the last message across a clear, so a monitor whose error goes away
        // and comes back unchanged raises the notification only once.
        ObserveError("حالة Worker", Dashboard.Worker, nameof(WorkerMonitoringViewModel.ErrorMessage), () => Dashboard.Worker.ErrorMessage, false);
        ObserveError("استقبال الرسائل", Dashboard.SignalR, nameof(SignalRMonitoringViewModel.ErrorMessage), () => Dashboard.SignalR.ErrorMessage, false);
        ObserveError("حالة الإرسال", Dashboard.Sending, nameof(OutboundSendingMonitoringViewModel.ErrorMessage), () => Dashboard.Sending.ErrorMessage, false);
        ObserveError("حسابات العملاء", Accounts, nameof(AccountsViewModel.ErrorMessage), () => Accounts.ErrorMessage);
        ObserveError("أسعار الصرف", SourceExchangeRates, nameof(PublishedExchangeRatesViewModel.ErrorMessage), () => SourceExchangeRates.ErrorMessage);
        ObserveError("تفاصيل الحساب", Accounts, nameof(AccountsViewModel.DetailsErrorMessage), () => Accounts.DetailsErrorMessage);
        ObserveError("الرسائل", Messages, nameof(MessagesViewModel.ErrorMessage), () => Messages.ErrorMessage);
        ObserveError("تفاصيل الرسالة", Messages, nameof(MessagesViewModel.DetailsErrorMessage), () => Messages.DetailsErrorMessage);
        ObserveError("الإرسال اليدوي", Messages, nameof(MessagesViewModel.ManualSendError), () => Messages.ManualSendError);
        ObserveError("الرسائل الواردة", Messages.Incoming, nameof(IncomingMessagesViewModel.ErrorMessage), () => Messages.Incoming.ErrorMessage);
        ObserveError("تفاصيل الرسالة الواردة", Messages.Incoming, nameof(IncomingMessagesViewModel.DetailsErrorMessage), () => Messages.Incoming.DetailsErrorMessage);
        ObserveError("القوالب", Templates, nameof(TemplatesViewModel.ErrorMessage), () => Templates.ErrorMessage);
        ObserveError("الرد الآلي", AutoReply, nameof(AutoReplyViewModel.ErrorMessage), () => AutoReply.ErrorMessage);
        ObserveError("المجموعات", Groups, nameof(GroupsViewModel.ErrorMessage), () => Groups.ErrorMessage);
        ObserveError("المزود والجلسات", Provider, nameof(ProviderViewModel.ErrorMessage), () => Provider.ErrorMessage);
        ObserveError("المزود والجلسات", Provider, nameof(ProviderViewModel.CatalogError), () => Provider.CatalogError);
        // Turns the boolean into fixed text or null, so the notification appears only when
        // authentication has expired.
        ObserveError("المزود والجلسات", Provider, nameof(ProviderViewModel.AuthenticationExpired),
            () => Provider.AuthenticationExpired ? Presentation.Provider.ProviderText.AuthenticationRequired : null);
        ObserveError("الإعدادات والتشخيص", Settings, nameof(SettingsViewModel.ErrorMessage), () => Settings.ErrorMessage);
        // Status is ordinary text, so FailureStatus passes on only the values that read as
        // failures.
        ObserveError("المجدول", Scheduler, nameof(SchedulerViewModel.Status), () => FailureStatus(Scheduler.Status));
        ObserveError("المجدول", Scheduler, nameof(SchedulerViewModel.RuntimeErrorMessage), () => Scheduler.RuntimeErrorMessage, false);
        ObserveError("مصمم المستندات", Documents, nameof(DocumentsViewModel.Status), () => FailureStatus(Documents.Status));
        // Only the Error, NotInstalled and CompatibilityBlocked stages forward Updates.Message;
        // all other stages count as no error.
        ObserveError("التحديثات", Updates, nameof(UpdateViewModel.State), () =>
        {
            var stage = Updates.State.Stage;
            return stage is Application.Updates.ApplicationUpdateStage.Error
                or Application.Updates.ApplicationUpdateStage.NotInstalled
                or Application.Updates.ApplicationUpdateStage.CompatibilityBlocked
                ? Updates.Message
                : null;
        });
    }
    public DashboardViewModel Dashboard { get; }
    public ReportsViewModel Reports { get; }
    public AccountsViewModel Accounts { get; }
    public PublishedExchangeRatesViewModel SourceExchangeRates { get; }
    public MessagesViewModel Messages { get; }
    public TemplatesViewModel Templates { get; }
    public AutoReplyViewModel AutoReply { get; }
    public GroupsViewModel Groups { get; }
    public SchedulerViewModel Scheduler { get; }
    public DocumentsViewModel Documents { get; }
    public ProviderViewModel Provider { get; }
    public SettingsViewModel Settings { get; }
    public UpdateViewModel Updates { get; }
    public OutboxActionsViewModel OutboxActions { get; }
    public SourceHealthViewModel SourceHealth { get; }
    public string OperatorDisplayName { get; }
    public RelayCommand NavigateCommand { get; }
    public RelayCommand DismissErrorCommand { get; }
    public string? ErrorNotification
    {
        get => _errorNotification;
        private set
        {
            // Setting the same text again is ignored, so the creation time is not renewed and the
            // eight-hour expiry still counts from the first appearance.
            if (_errorNotification == value) return;
            _errorNotification = value;
            // Blank text counts as no notification, so it carries no timestamp.
            _errorNotificationCreatedUtc = string.IsNullOrWhiteSpace(value) ? null : DateTime.UtcNow;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasErrorNotification));
        }
    }
    public bool HasErrorNotification => !string.IsNullOrWhiteSpace(ErrorNotification);

    public void ExpireOldErrorNotification(DateTime utcNow)
    {
        // Example: a notification set at 09:00 UTC is cleared by a call with 17:00 UTC, because 8
        // hours is at least the lifetime, but it is kept on a call with 16:59. Nothing happens
        // unless a caller passes the time in.
        if (_errorNotificationCreatedUtc is { } createdUtc && utcNow - createdUtc >= ErrorNotificationLifetime)
            ErrorNotification = null;
    }

    /// <summary>
    /// Blocked when any one of the three conditions fails.
    /// </summary>
    public bool IsOperationalAccessBlocked => !_authorization.Current.OperationalLicenseAllowed
        || !_authorization.Current.IsAuthenticated
        || _authorization.Current.Role != ApplicationUserRole.Administrator;
    public string AccessNotice
    {
        get
        {
            // The checks run in a different order from IsOperationalAccessBlocked. For example, a
            // session that is neither signed in nor licensed gets the sign-in notice first.
            if (!_authorization.Current.IsAuthenticated)
                return "يلزم تسجيل الدخول. رمز الحالة: AUTHENTICATION_REQUIRED.";
            if (!_authorization.Current.OperationalLicenseAllowed)
                return $"الوظائف التشغيلية متوقفة. {_authorization.Current.LicenseMessage} التشخيص والتحديث الأمني ما زالا متاحين. رمز الحالة: LICENSE_OPERATIONAL_USE_BLOCKED.";
            if (_authorization.Current.Role != ApplicationUserRole.Administrator)
                return "الجلسة مسجلة الدخول لكنها غير مخولة للإدارة. رمز الحالة: ADMINISTRATOR_REQUIRED.";
            // Empty exactly when IsOperationalAccessBlocked is false.
            return string.Empty;
        }
    }
    /// <summary>
    /// Every derived property is raised here, because none of them has its own setter. A new
    /// section needs its Is flag added both here and to IsOther.
    /// </summary>
    public ShellSection Section { get => _section; private set {
        if (_section == value) return;
        _section = value;
        OnPropertyChanged(); OnPropertyChanged(nameof(PageTitle)); OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(IsDashboard)); OnPropertyChanged(nameof(IsReports)); OnPropertyChanged(nameof(IsAccounts));
        OnPropertyChanged(nameof(IsSourceExchangeRates));
        OnPropertyChanged(nameof(IsMessages)); OnPropertyChanged(nameof(IsIncomingMessages));
        OnPropertyChanged(nameof(IsTemplates));
        OnPropertyChanged(nameof(IsAutoReply));
        OnPropertyChanged(nameof(IsGroups));
        OnPropertyChanged(nameof(IsProvider));
        OnPropertyChanged(nameof(IsScheduler));
        OnPropertyChanged(nameof(IsDocuments));
        OnPropertyChanged(nameof(IsSettings)); OnPropertyChanged(nameof(IsOther));
    } }
    /// <summary>
    /// Sections without a case fall back to the generic title and subtitle.
    /// </summary>
    public string PageTitle => Section switch {
        ShellSection.Dashboard => "لوحة التحكم",
        ShellSection.Reports => "التقارير والإحصائيات",
        ShellSection.Accounts => "حسابات العملاء",
        ShellSection.SourceExchangeRates => "أسعار الصرف",
        ShellSection.Messages => "الرسائل الصادرة",
        ShellSection.IncomingMessages => "الرسائل الواردة",
        ShellSection.Groups => "المجموعات",
        ShellSection.Templates => "القوالب",
        ShellSection.AutoReply => "الرد الآلي",
        ShellSection.Scheduler => "المجدول",
        ShellSection.Documents => "مصمم المستندات",
        ShellSection.Provider => "المزود والجلسات",
        ShellSection.Settings => "الإعدادات والتشخيص",
        _ => "Cyrilia" };
    public string PageSubtitle => Section switch {
        ShellSection.Dashboard => "نظرة عامة على التشغيل وحالة المكونات",
        ShellSection.Reports => "تحليل الرسائل خلال فترة تختارها مع البحث والتفاصيل",
        ShellSection.Accounts => "إدارة حسابات العملاء وهواتفهم وسياسات الإرسال",
        ShellSection.SourceExchangeRates => "إدارة الأسعار المنشورة للإرسال",
        ShellSection.Messages => "متابعة الرسائل الصادرة وحالة إرسالها",
        ShellSection.IncomingMessages => "رسائل WhatsApp المستلمة وحالة معالجتها",
        ShellSection.Groups => "مجموعات WhatsApp وسياسات الرد الآلي للأعضاء",
        ShellSection.Templates => "إدارة نصوص الرسائل وربطها بالحسابات والمجموعات",
        ShellSection.AutoReply => "إدارة الخدمات والأسماء البديلة والإعدادات التشغيلية",
        ShellSection.Scheduler => "إنشاء المهام الدورية ومتابعة مواعيد تشغيلها",
        ShellSection.Documents => "إنشاء قوالب التقارير ومعاينتها قبل الحفظ",
        ShellSection.Provider => "إدارة اتصال Belritra وجلسات WhatsApp",
        ShellSection.Settings => "معلومات النظام والتشخيص للقراءة فقط",
        _ => "Cyrilia WhatsApp" };
    public bool IsDashboard => Section == ShellSection.Dashboard;
    public bool IsReports => Section == ShellSection.Reports;
    public bool IsAccounts => Section == ShellSection.Accounts;
    public bool IsSourceExchangeRates => Section == ShellSection.SourceExchangeRates;
    public bool IsMessages => Section == ShellSection.Messages;
    public bool IsIncomingMessages => Section == ShellSection.IncomingMessages;
    public bool IsTemplates => Section == ShellSection.Templates;
    public bool IsAutoReply => Section == ShellSection.AutoReply;
    public bool IsScheduler => Section == ShellSection.Scheduler;
    public bool IsDocuments => Section == ShellSection.Documents;
    public bool IsGroups => Section == ShellSection.Groups;
    public bool IsProvider => Section == ShellSection.Provider;
    public bool IsSettings => Section == ShellSection.Settings;
    /// <summary>
    /// True for any section that has no flag of its own.
    /// </summary>
    public bool IsOther => !IsDashboard && !IsReports && !IsAccounts && !IsSourceExchangeRates && !IsMessages && !IsIncomingMessages && !IsTemplates && !IsAutoReply && !IsScheduler && !IsDocuments && !IsGroups && !IsProvider && !IsSettings;

    private void Navigate(object? parameter)
    {
        if (parameter is null) return;
        // The parameter is parsed case-insensitively from its string form, so "settings" and
        // "Settings" both select the Settings section.
        if (!Enum.TryParse(parameter.ToString(), true, out ShellSection section))
            return;

        var operation = OperationFor(section);
        var decision = _authorization.Authorize(operation);
        // On denial the section stays unchanged and only the notification is shown.
        if (!decision.Allowed)
        {
            ErrorNotification = DesktopUiFailureReporter.AuthorizationDenied(_logger, operation, decision).DisplayText;
            return;
        }

        Section = section;
        // Load tasks are discarded, so Navigate returns at once. For SettingsViewModel, a failed
        // load ends up in ErrorMessage, which ObserveError forwards to the notification.
        if (section == ShellSection.Dashboard) _ = Dashboard.EnsureLoadedAsync();
        else if (section == ShellSection.Reports) _ = Reports.EnsureLoadedAsync(CancellationToken.None);
        else if (section == ShellSection.Accounts) _ = Accounts.EnsureLoadedAsync();
        else if (section == ShellSection.SourceExchangeRates) _ = SourceExchangeRates.EnsureLoadedAsync();
        else if (section == ShellSection.Messages) _ = Messages.EnsureLoadedAsync();
        else if (section == ShellSection.IncomingMessages) _ = Messages.Incoming.EnsureLoadedAsync();
        else if (section == ShellSection.Templates) _ = Templates.EnsureLoadedAsync(CancellationToken.None);
        else if (section == ShellSection.AutoReply) _ = AutoReply.EnsureLoadedAsync();
        else if (section == ShellSection.Scheduler) _ = Scheduler.EnsureLoadedAsync();
        else if (section == ShellSection.Documents) _ = Documents.EnsureLoadedAsync();
        else if (section == ShellSection.Groups) _ = Groups.EnsureLoadedAsync(CancellationToken.None);
        else if (section == ShellSection.Provider) _ = Provider.EnsureLoadedAsync();
        else if (section == ShellSection.Settings) _ = Settings.EnsureLoadedAsync(CancellationToken.None);
    }
    /// <summary>
    /// Repeats the parse and the authorization check of Navigate, so controls for denied sections
    /// are disabled before they can be clicked.
    /// </summary>
    private bool CanNavigate(object? parameter) => parameter is not null
        && Enum.TryParse(parameter.ToString(), true, out ShellSection section)
        && _authorization.Authorize(OperationFor(section)).Allowed;
    /// <summary>
    /// Any section without a case maps to Diagnostics.
    /// </summary>
    private static OperationalOperation OperationFor(ShellSection section) => section switch
    {
        // Read-only diagnostics remain available when license use or public
        // update authorization is unavailable.
        ShellSection.Dashboard or ShellSection.Reports or ShellSection.Settings
            => OperationalOperation.Diagnostics,
        ShellSection.Accounts => OperationalOperation.ManageAccounts,
        ShellSection.Messages => OperationalOperation.SendMessages,
        ShellSection.IncomingMessages => OperationalOperation.ViewIncomingMessages,
        ShellSection.Templates => OperationalOperation.ManageTemplates,
        ShellSection.AutoReply => OperationalOperation.ManageAutoReply,
        ShellSection.Groups => OperationalOperation.ManageGroups,
        ShellSection.Scheduler => OperationalOperation.ManageScheduler,
        ShellSection.Documents => OperationalOperation.ManageDocuments,
        ShellSection.Provider => OperationalOperation.ManageProvider,
        ShellSection.SourceExchangeRates => OperationalOperation.ManagePublishedExchangeRates,
        _ => OperationalOperation.Diagnostics
    };

    private void OnAuthorizationChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsOperationalAccessBlocked));
        OnPropertyChanged(nameof(AccessNotice));
        NavigateCommand.RaiseCanExecuteChanged();
        // Dashboard maps to Diagnostics. The fallback only changes Section and does not start a
        // page load.
        if (!_authorization.Authorize(OperationFor(Section)).Allowed)
            Section = ShellSection.Dashboard;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void ObserveError(string area, INotifyPropertyChanged source, string propertyName,
        Func<string?> readMessage, bool repeatAfterClear = true)
    {
        // Each subscription captures its own lastMessage, so repeats are tracked separately per
        // page property.
        string? lastMessage = null;
        source.PropertyChanged += (_, args) =>
        {
            // A null or empty property name means all properties changed, so the message is read
            // again in that case too.
            if (!string.IsNullOrEmpty(args.PropertyName) && args.PropertyName != propertyName) return;
            var current = readMessage()?.Trim();
            // A cleared source never clears ErrorNotification; it only resets lastMessage when
            // repeatAfterClear is true, so the same text can later be raised again.
            if (string.IsNullOrWhiteSpace(current)) { if (repeatAfterClear) lastMessage = null; return; }
            // Example: "timeout" and then " timeout " trim to the same text, so the second one is
            // ignored.
            if (string.Equals(lastMessage, current, StringComparison.Ordinal)) return;
            lastMessage = current; ErrorNotification = $"{area}: {current}";
        };
    }
    private static string? FailureStatus(string? status)
    {
        // Trims the status and returns it only when it starts with one of the four fixed prefixes.
        // Any other status, or a blank one, becomes null and raises nothing.
        var value = status?.Trim();
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.StartsWith("تعذر", StringComparison.Ordinal)
            || value.StartsWith("فشل", StringComparison.Ordinal)
            || value.StartsWith("لم يتم", StringComparison.Ordinal)
            || value.StartsWith("تعارض", StringComparison.Ordinal) ? value : null;
    }
}
