/*
 * Hosts the license part of the system administration screen and supplies the localized strings
 * that screen binds to. The page builds its own SystemAdministrationModel from any ShellViewModel
 * that arrives as DataContext. It hands that model to an inner element and attaches it once the
 * page is loaded. A replaced model, or the model of an unloaded page, is disposed. SystemText
 * resolves each string by property name from one resource table, using the current UI culture.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration
{
    public partial class SystemLicensePage : UserControl
    {
        /// <summary>
        /// Owned by this page: it is created on each DataContext change and disposed on the next
        /// change or on unload. It is null when the context is not a ShellViewModel.
        /// </summary>
        public SystemAdministrationModel? Presentation { get; private set; }
        public SystemLicensePage()
        {
            InitializeComponent();
            // The context and the load can arrive in either order. OnContextChanged attaches only
            // when the page is already loaded, and OnLoaded covers the other order.
            DataContextChanged += OnContextChanged;
            Loaded += OnLoaded;
            // Disposes the model without clearing the property, so the same instance stays in
            // Presentation after unload.
            Unloaded += delegate { Presentation?.Dispose(); };
        }
        private async void OnContextChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // The previous model is disposed before its replacement is built, so the page holds
            // only one live model at a time.
            Presentation?.Dispose();
            // The second argument is false here; the diagnostics page builds the same model type
            // with true.
            Presentation = args.NewValue is ShellViewModel shell ? new(shell, false) : null;
            // Only the inner root gets the model. The page's own DataContext stays the shell, so
            // this handler keeps firing on shell changes only.
            PresentationRoot.DataContext = Presentation;
            if (IsLoaded && Presentation is { } model) await model.AttachAsync();
        }
        private async void OnLoaded(object sender, RoutedEventArgs args)
        { var model = Presentation; if (model is not null) await model.AttachAsync(); }
    }
    /// <summary>
    /// Each property looks its text up again on every access, so a binding evaluated after a change
    /// of CurrentUICulture gets the new language. Nothing is cached here beyond the
    /// ResourceManager's own resource sets.
    /// </summary>
    public static class SystemText
    {
        /// <summary>
        /// The base name must match the full name of the embedded resource in this assembly. If no
        /// resource set is found at all, GetString throws MissingManifestResourceException.
        /// </summary>
        private static readonly System.Resources.ResourceManager _resources = new("Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration.SystemStrings", typeof(SystemText).Assembly);
        /// <summary>
        /// A key absent from every culture's table yields null, and the key name itself is then
        /// shown; for example, a missing Title entry displays "Title".
        /// </summary>
        private static string Get(string key) => _resources.GetString(key, System.Globalization.CultureInfo.CurrentUICulture) ?? key;
        /// <summary>
        /// Keys come from nameof, so renaming a property also renames the resource key it reads,
        /// and the table needs a matching entry.
        /// </summary>
        public static string SettingsUnavailable => Get(nameof(SettingsUnavailable));
        public static string EventsUnavailable => Get(nameof(EventsUnavailable));
        public static string LicenseUnavailable => Get(nameof(LicenseUnavailable));
        public static string ReadRetry => Get(nameof(ReadRetry));
        public static string LicenseRetry => Get(nameof(LicenseRetry));
        public static string OfflineSelectionChanged => Get(nameof(OfflineSelectionChanged));
        /// <summary>
        /// Like every entry here, these return the raw resource string; any formatting of
        /// placeholders happens in the caller.
        /// </summary>
        public static string MinimumSchema => Get(nameof(MinimumSchema));
        public static string TargetSchema => Get(nameof(TargetSchema));
        public static string Title => Get(nameof(Title));
        public static string SystemTab => Get(nameof(SystemTab));
        public static string WorkerTab => Get(nameof(WorkerTab));
        public static string Refresh => Get(nameof(Refresh));
        public static string ReadOnly => Get(nameof(ReadOnly));
        public static string Information => Get(nameof(Information));
        public static string ClientVersion => Get(nameof(ClientVersion));
        public static string WorkerVersion => Get(nameof(WorkerVersion));
        public static string Machine => Get(nameof(Machine));
        public static string Schema => Get(nameof(Schema));
        public static string ProviderMode => Get(nameof(ProviderMode));
        public static string ServiceName => Get(nameof(ServiceName));
        public static string FinancialSource => Get(nameof(FinancialSource));
        public static string ConnectionsExternal => Get(nameof(ConnectionsExternal));
        public static string Advanced => Get(nameof(Advanced));
        public static string Unknown => Get(nameof(Unknown));
        public static string SqlDriver => Get(nameof(SqlDriver));
        public static string UpdateSource => Get(nameof(UpdateSource));
        /// <summary>
        /// Flag labels: adding a flag needs both a property here and a resource entry with the same
        /// name.
        /// </summary>
        public static string FlagTransferGeneration => Get(nameof(FlagTransferGeneration));
        public static string FlagProviderLive => Get(nameof(FlagProviderLive));
        public static string FlagTransferLive => Get(nameof(FlagTransferLive));
        public static string FlagDailyScan => Get(nameof(FlagDailyScan));
        public static string FlagTransferShadow => Get(nameof(FlagTransferShadow));
        public static string Enabled => Get(nameof(Enabled));
        public static string Disabled => Get(nameof(Disabled));
        public static string License => Get(nameof(License));
        public static string LicenseState => Get(nameof(LicenseState));
        public static string LicenseId => Get(nameof(LicenseId));
        public static string CustomerId => Get(nameof(CustomerId));
        public static string Expires => Get(nameof(Expires));
        public static string Channel => Get(nameof(Channel));
        public static string Features => Get(nameof(Features));
        public static string LicenseRefresh => Get(nameof(LicenseRefresh));
        public static string LicenseFileExternal => Get(nameof(LicenseFileExternal));
        public static string NoLicenseSnapshot => Get(nameof(NoLicenseSnapshot));
        /// <summary>
        /// License state texts. This class maps no state to a text itself; the consumer picks the
        /// property to show.
        /// </summary>
        public static string LicenseValid => Get(nameof(LicenseValid));
        public static string LicenseDevelopment => Get(nameof(LicenseDevelopment));
        public static string LicenseMissing => Get(nameof(LicenseMissing));
        public static string LicenseInvalid => Get(nameof(LicenseInvalid));
        public static string LicenseNotYetValid => Get(nameof(LicenseNotYetValid));
        public static string LicenseExpired => Get(nameof(LicenseExpired));
        public static string LicenseBlockedNote => Get(nameof(LicenseBlockedNote));
        public static string Updates => Get(nameof(Updates));
        public static string UpdateStatus => Get(nameof(UpdateStatus));
        public static string CurrentVersion => Get(nameof(CurrentVersion));
        public static string AvailableVersion => Get(nameof(AvailableVersion));
        public static string Check => Get(nameof(Check));
        public static string Download => Get(nameof(Download));
        public static string Cancel => Get(nameof(Cancel));
        public static string Install => Get(nameof(Install));
        public static string PrepareDatabase => Get(nameof(PrepareDatabase));
        public static string OfflineImport => Get(nameof(OfflineImport));
        public static string OfflineContractNote => Get(nameof(OfflineContractNote));
        public static string UpdateAdvanced => Get(nameof(UpdateAdvanced));
        public static string DownloadProgress => Get(nameof(DownloadProgress));
        public static string LocalSource => Get(nameof(LocalSource));
        public static string SourceConfigured => Get(nameof(SourceConfigured));
        public static string UpdateDisabled => Get(nameof(UpdateDisabled));
        /// <summary>
        /// Update status texts are looked up the same way, and the consumer chooses which one fits
        /// the current state.
        /// </summary>
        public static string UpdateIdle => Get(nameof(UpdateIdle));
        public static string UpdateChecking => Get(nameof(UpdateChecking));
        public static string UpdateUpToDate => Get(nameof(UpdateUpToDate));
        public static string UpdateAvailable => Get(nameof(UpdateAvailable));
        public static string UpdateDownloading => Get(nameof(UpdateDownloading));
        public static string UpdateReady => Get(nameof(UpdateReady));
        public static string UpdateNotInstalled => Get(nameof(UpdateNotInstalled));
        public static string UpdateError => Get(nameof(UpdateError));
        public static string UpdateCompatibilityBlocked => Get(nameof(UpdateCompatibilityBlocked));
        public static string UpdateMigrationRequired => Get(nameof(UpdateMigrationRequired));
        public static string UpdateMigrationPreparing => Get(nameof(UpdateMigrationPreparing));
        public static string UpdateMigrating => Get(nameof(UpdateMigrating));
        public static string UpdateVerifying => Get(nameof(UpdateVerifying));
        public static string UpdateImporting => Get(nameof(UpdateImporting));
        public static string UpdateRecovering => Get(nameof(UpdateRecovering));
        public static string UpdateMaintenance => Get(nameof(UpdateMaintenance));
        public static string WorkerService => Get(nameof(WorkerService));
        public static string WorkerState => Get(nameof(WorkerState));
        public static string Heartbeat => Get(nameof(Heartbeat));
        public static string Start => Get(nameof(Start));
        public static string Stop => Get(nameof(Stop));
        public static string Restart => Get(nameof(Restart));
        public static string WindowsPrivileges => Get(nameof(WindowsPrivileges));
        public static string ConfirmStop => Get(nameof(ConfirmStop));
        public static string ConfirmRestart => Get(nameof(ConfirmRestart));
        public static string ControlWarning => Get(nameof(ControlWarning));
        public static string KeepRunning => Get(nameof(KeepRunning));
        public static string ConfirmAction => Get(nameof(ConfirmAction));
        public static string PendingActionChanged => Get(nameof(PendingActionChanged));
        public static string MonitorOwnerNote => Get(nameof(MonitorOwnerNote));
        public static string Activity => Get(nameof(Activity));
        public static string OutboundActivityNote => Get(nameof(OutboundActivityNote));
        public static string Active => Get(nameof(Active));
        public static string Queue => Get(nameof(Queue));
        public static string Oldest => Get(nameof(Oldest));
        public static string CountsUnsupported => Get(nameof(CountsUnsupported));
        public static string Events => Get(nameof(Events));
        public static string EventsWindow => Get(nameof(EventsWindow));
        public static string EventId => Get(nameof(EventId));
        public static string EventTime => Get(nameof(EventTime));
        public static string EventName => Get(nameof(EventName));
        public static string EventSeverity => Get(nameof(EventSeverity));
        public static string EventsEmpty => Get(nameof(EventsEmpty));
        public static string RefreshEvents => Get(nameof(RefreshEvents));
        public static string EventDetailRedacted => Get(nameof(EventDetailRedacted));
        public static string DiagnosticBundle => Get(nameof(DiagnosticBundle));
        public static string BundleUnavailable => Get(nameof(BundleUnavailable));
        public static string AccessDenied => Get(nameof(AccessDenied));
        public static string StatusDetails => Get(nameof(StatusDetails));
        /// <summary>
        /// The order of properties has no meaning, since each one is looked up on its own.
        /// </summary>
        public static string HeartbeatRecent => Get(nameof(HeartbeatRecent));
        public static string HeartbeatDelayed => Get(nameof(HeartbeatDelayed));
        public static string HeartbeatUnresponsive => Get(nameof(HeartbeatUnresponsive));
        public static string HeartbeatReadUnavailable => Get(nameof(HeartbeatReadUnavailable));
        public static string HeartbeatMissing => Get(nameof(HeartbeatMissing));
        public static string HeartbeatStopped => Get(nameof(HeartbeatStopped));
        public static string MigrationTimingNote => Get(nameof(MigrationTimingNote));
    }
}
