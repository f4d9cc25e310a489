/*
 * Starts the WPF desktop client and shuts it down again. The constructor sets up logging and the
 * process-wide error handlers. OnStartup then runs a fixed chain of gates: an update probe, the
 * product database setting, update recovery and schema compatibility, the first-run wizard, and
 * provider login, each able to end the process with its own exit code. It then builds every store
 * and view model over one shared SQL connection factory, dialect and authorization policy, and
 * opens the shell. OnExit stops the license timer and releases the HTTP client and logging in
 * reverse order.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Provider;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Desktop.Presentation.Groups;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.Presentation.Templates;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Accounts;
using Cyrilia.WhatsApp.Infrastructure.Exchange.AutoReply;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Compatibility;
using Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;
using Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeRates;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Infrastructure.Windows;
using Cyrilia.WhatsApp.Infrastructure.Windows.Security;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
using Cyrilia.WhatsApp.Observability;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;
using Cyrilia.WhatsApp.Rendering;
using Serilog;
using Serilog.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created during startup and shared by every provider client and template client, so it
        /// lives for the whole process and is disposed only in OnExit.
        /// </summary>
        private HttpClient? _providerHttpClient;
        /// <summary>
        /// Owns the Serilog pipeline; disposed last in OnExit so that messages written while
        /// exiting still reach the sinks.
        /// </summary>
        private LoggingRuntime? _logging;
        private Serilog.ILogger? _logger;
        /// <summary>
        /// Passed to SerilogLoggerFactory with dispose false, so disposing this factory leaves the
        /// Serilog logger open until _logging is disposed.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
        private readonly CyriliaProgramPaths _programPaths;
        internal Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory => _loggerFactory;
        /// <summary>
        /// Set to 1 by the first fatal handler through Interlocked.Exchange, so only one fatal
        /// notice and shutdown are attempted however many threads fail at once.
        /// </summary>
        private int _fatalErrorNoticeShown;
        /// <summary>
        /// Same once-only flag for background task failures: only the first unobserved task
        /// exception shows a notice, and later ones are only logged.
        /// </summary>
        private int _backgroundErrorNoticeShown;
        /// <summary>
        /// Started at the end of OnStartup; it stays null when startup exits early, which is why
        /// OnExit uses a null-conditional stop.
        /// </summary>
        private DispatcherTimer? _licenseRefreshTimer;
        /// <summary>
        /// Logging is started before the handlers are attached, because each handler writes through
        /// _logger; attaching them here means failures inside OnStartup are also caught.
        /// </summary>
        public App()
        {
            _programPaths = CyriliaProgramPaths.Resolve();
            _logging = CyriliaLogging.Start("Desktop", _programPaths.RootDirectory);
            _logger = _logging.Logger.ForContext("SourceContext", "Desktop.App");
            _loggerFactory = new SerilogLoggerFactory(_logging.Logger, false);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// Async void, so an exception after an await is rethrown on the dispatcher and lands in
        /// OnDispatcherUnhandledException. Every await uses ConfigureAwait(true) because the
        /// windows created later must be built on the UI thread.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ReplacementWindowChrome.Register();
            // Without this, closing the wizard or login dialog, the only window open at that
            // point, would end the application before the shell exists; the mode is switched back
            // once the main window is set.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _logger?.Information("Desktop application is starting.");

            // When the probe reports that it ran, startup ends with exit code 0 before any
            // database or UI work.
            if (await UpdateE2EProbeRunner.TryRunAsync(CancellationToken.None).ConfigureAwait(true))
            {
                Shutdown(0);
                return;
            }

            // Exit codes used below: 0 for a normal early exit, 2 when this setting is missing, 3
            // for a compatibility block or failure, 4 for maintenance mode, 5 for a first-run
            // failure, and -1 from the fatal handler.
            var connectionString = ReadEnvironmentSetting("CYRILIA_PRODUCT_DB");
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                _logger?.Warning("Product database connection setting is missing.");
                ApplicationMessageBox.Show(
                    "لم يتم تحديد اتصال قاعدة المنتج. عيّن CYRILIA_PRODUCT_DB.",
                    "Cyrilia.WhatsApp",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown(2);
                return;
            }

            // An unrecognised CYRILIA_SQL_DRIVER throws here, outside the try below, so it
            // reaches the dispatcher handler and shuts down with -1 rather than 3.
            var (factory, dialect) = CreateSqlAccess(connectionString);
            var schemaStateProvider = new ProductSchemaStateProvider(factory);
            // The update options, signature verifier and compatibility policy source are built
            // before the try so the same instances can be reused by the update service near the
            // end of startup.
            var updateOptions = VelopackUpdateOptions.FromEnvironment();
            var updateVerifier = UpdatePolicySignatureVerifierFactory.CreateForApplication();
            // When no update source URL is configured, the compatibility policy is looked up under
            // the application's own install directory.
            var compatibilityPolicySource = new UpdateCompatibilityPolicySource(
                updateOptions.SourceUrl ?? AppContext.BaseDirectory,
                updateVerifier);
            var migrationRunner = new ProductMigrationRunner(factory, dialect, _loggerFactory.CreateLogger<ProductMigrationRunner>());
            // Backups are written to a Backups folder under the program root directory.
            var backupService = new ProductDatabaseBackupService(
                factory,
                dialect,
                System.IO.Path.Combine(_programPaths.RootDirectory, "Backups"),
                _loggerFactory.CreateLogger<ProductDatabaseBackupService>());
            // The worker service name can be overridden by environment setting; otherwise a fixed
            // default name is used.
            var workerServiceName = ReadEnvironmentSetting("CYRILIA_WORKER_SERVICE_NAME")
                ?? "Cyrilia.WhatsApp.Worker";
            var workerServiceController = new WindowsWorkerServiceController(workerServiceName);
            ProductDatabaseMigrationOrchestrator migrationOrchestrator;
            // Everything that can block startup over schema state sits in this try, so any
            // exception, including one from policy parsing, becomes a protective shutdown with
            // code 3 instead of a crash.
            try
            {
                var backupPolicy = ProductDatabaseBackupPolicy.Parse(
                    ReadEnvironmentSetting("CYRILIA_UPDATE_BACKUP_POLICY"));
                migrationOrchestrator = new ProductDatabaseMigrationOrchestrator(
                    schemaStateProvider,
                    migrationRunner,
                    workerServiceController,
                    backupService,
                    _loggerFactory.CreateLogger<ProductDatabaseMigrationOrchestrator>(),
                    backupPolicy);
                // Finishes any pending update first, so the compatibility check below sees the
                // schema as it stands after recovery.
                var recovery = await VelopackUpdateRecoveryCoordinator.CompleteAfterStartupAsync(
                    _programPaths,
                    schemaStateProvider,
                    compatibilityPolicySource,
                    migrationOrchestrator,
                    workerServiceController,
                    CancellationToken.None,
                    _loggerFactory.CreateLogger("Update.Recovery")).ConfigureAwait(true);
                // Maintenance mode stops startup with code 4 and shows the recovery's own message.
                if (recovery.MaintenanceRequired)
                {
                    _logger?.Fatal("Update recovery entered maintenance mode.");
                    ApplicationMessageBox.Show(
                        recovery.Message,
                        "Cyrilia.WhatsApp - وضع الصيانة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(4);
                    return;
                }

                // An empty message means nothing to report and nothing is logged. A failed
                // recovery with a message only warns the user, and startup continues to the
                // compatibility check.
                if (!string.IsNullOrWhiteSpace(recovery.Message))
                {
                    _logger?.Information(
                        "Update recovery completed. Succeeded={Succeeded} MaintenanceRequired={MaintenanceRequired}.",
                        recovery.Succeeded,
                        recovery.MaintenanceRequired);
                    if (!recovery.Succeeded)
                    {
                        ApplicationMessageBox.Show(
                            recovery.Message,
                            "Cyrilia.WhatsApp - لم يكتمل التحديث",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                var currentPolicy = compatibilityPolicySource.LoadCurrent();
                // The coordinator may migrate the schema before deciding; its decision, not the
                // earlier recovery result, decides whether startup may continue.
                var postUpdate = await new InstalledProductDatabaseUpgradeCoordinator(
                    schemaStateProvider,
                    compatibilityPolicySource,
                    migrationOrchestrator,
                    AppContext.BaseDirectory).EvaluateAndUpgradeAsync(currentPolicy, CancellationToken.None)
                    .ConfigureAwait(true);
                var compatibility = postUpdate.Decision;
                if (postUpdate.Migrated)
                {
                    // Only whether a verified backup path exists is logged, as a boolean, not the
                    // path itself.
                    _logger?.Information(
                        "Product DB startup migration completed. SchemaBefore={SchemaBefore} SchemaAfter={SchemaAfter} VerifiedBackup={VerifiedBackup}.",
                        postUpdate.Migration.SchemaBefore,
                        postUpdate.Migration.SchemaAfter,
                        !string.IsNullOrWhiteSpace(postUpdate.Migration.VerifiedBackupPath));
                }

                // An unsafe decision ends startup with code 3. The message text depends on the
                // disposition, as chosen in CurrentCompatibilityMessage.
                if (!compatibility.IsSafe)
                {
                    _logger?.Error(
                        "Application startup blocked by Product DB compatibility. Disposition={Disposition} CurrentSchema={CurrentSchema} TargetSchema={TargetSchema}.",
                        compatibility.Disposition,
                        compatibility.CurrentProductSchema,
                        compatibility.TargetProductSchema);
                    ApplicationMessageBox.Show(
                        CurrentCompatibilityMessage(compatibility, currentPolicy.Version),
                        "Cyrilia.WhatsApp - Product DB Compatibility",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(3);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Product DB compatibility verification failed.");
                ApplicationMessageBox.Show(
                    "تعذر التحقق من توافق إصدار البرنامج مع Product DB. تم إيقاف التشغيل للحماية، وسُجلت التفاصيل الفنية.",
                    "Cyrilia.WhatsApp - Product DB Compatibility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(3);
                return;
            }

            // Runs after the compatibility gate, so the first-run state is read from a schema that
            // has already been checked or migrated.
            var firstRunStateStore = new FirstRunStateStore(
                factory,
                dialect,
                _loggerFactory.CreateLogger<FirstRunStateStore>());
            try
            {
                // The wizard is shown only when the store says it is required; on later starts
                // this block is skipped.
                if (await firstRunStateStore.RequiresWizardAsync(CancellationToken.None).ConfigureAwait(true))
                {
                    var migrationPlanPath = System.IO.Path.Combine(
                        _programPaths.ConfigDirectory,
                        "legacy-migration-plan.json");
                    var firstRunWindow = new FirstRunWindow(
                        connectionString,
                        migrationPlanPath,
                        firstRunStateStore,
                        _loggerFactory.CreateLogger<FirstRunWindow>());
                    // Any result other than true, such as closing the window, ends the application
                    // with code 0 rather than continuing with an unfinished setup.
                    if (firstRunWindow.ShowDialog() != true)
                    {
                        _logger?.Information("First-run wizard was closed before completion.");
                        Shutdown(0);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "First-run state verification failed.");
                ApplicationMessageBox.Show(
                    "تعذر فتح معالج التشغيل الأول بأمان. تم تسجيل التفاصيل الفنية.",
                    "Cyrilia.WhatsApp - First Run",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(5);
                return;
            }

            // Provider sessions are stored through a Windows DPAPI-based protector, while the
            // account store holds account records without it.
            var protector = new WindowsDpapiMachineSecretProtector();
            var sessionStore = new ProviderSessionStore(factory, dialect, protector);
            var accountStore = new ProviderAccountStore(factory, dialect);
            var tokenSource = new ProviderSessionAccessTokenSource(sessionStore);
            // The certificate setting defaults to false when it is unset or blank; only true, 1 or
            // yes turn it on.
            _providerHttpClient = BelritraHttpClientFactory.Create(ReadBooleanSetting("CYRILIA_BELRITRA_ACCEPT_ANY_CERTIFICATE", false));
            var sessionClientFactory = new BelritraSessionClientFactory(_providerHttpClient, tokenSource, loggerFactory: _loggerFactory);
            var loginUseCase = new ProviderLoginUseCase(
                sessionClientFactory,
                accountStore,
                sessionStore,
                _loggerFactory.CreateLogger<ProviderLoginUseCase>());
            // When no base URL is configured, login falls back to a built-in default address. The
            // login view model is then told that no URL was configured, and it gets no
            // endpoint-specific credential lookup.
            var configuredBaseUrl = ReadEnvironmentSetting("CYRILIA_PROVIDER_BASE_URL");
            var loginBaseUrl = configuredBaseUrl ?? "https://edge.belritra.vertocore.com/";
            var dialogs = new WpfUserDialogService();
            var loginViewModel = new LoginViewModel(
                loginUseCase,
                loginBaseUrl,
                new WindowsCredentialManagerLoginCredentialStore(),
                _loggerFactory.CreateLogger<LoginViewModel>(),
                dialogs,
                configuredBaseUrl != null,
                configuredBaseUrl == null ? null : WindowsCredentialManagerLoginCredentialStore.ForEndpoint);

            var login = new LoginWindow(loginViewModel);
            var loginResult = login.ShowDialog();
            // Both a true dialog result and WasSuccessful are required; either one alone ends the
            // application with code 0.
            if (loginResult != true || !login.WasSuccessful)
            {
                _logger?.Information("Desktop login was cancelled or unsuccessful.");
                Shutdown(0);
                return;
            }

            // License enforcement is off unless the setting reads true, 1 or yes.
            var productLicense = ProductLicenseVerifier.Load(
                _programPaths.RootDirectory,
                ReadBooleanSetting("CYRILIA_LICENSE_ENFORCEMENT"));
            // WasSuccessful is always true here because the check above has already returned
            // otherwise, so this state always grants Administrator.
            var authorization = new OperationalAuthorizationPolicy(CreateOperationalAccessState(productLicense, login.WasSuccessful));

            // One permit, shared by worker monitoring and the update view model, so at most one
            // holder can use it at a time.
            var serviceOperationGate = new SemaphoreSlim(1, 1);
            var dashboardStore = new OperationalDiagnosticsStore(factory);
            var workerHealthStore = new WorkerRuntimeHealthStore(factory, dialect);
            var workerMonitoringViewModel = new WorkerMonitoringViewModel(
                workerServiceName,
                workerServiceController,
                workerHealthStore,
                _loggerFactory.CreateLogger<WorkerMonitoringViewModel>(),
                workerServiceController,
                authorization,
                serviceOperationGate);
            var realtimeMonitoringViewModel = new SignalRMonitoringViewModel(
                new ProviderRealtimeHealthStore(factory, dialect),
                workerMonitoringViewModel,
                _loggerFactory.CreateLogger<SignalRMonitoringViewModel>(),
                authorization);
            var outboundSendingMonitoringStore = new OutboundSendingMonitoringStore(factory, dialect);
            var outboundSendingMonitoringViewModel = new OutboundSendingMonitoringViewModel(
                outboundSendingMonitoringStore,
                _loggerFactory.CreateLogger<OutboundSendingMonitoringViewModel>(),
                authorization);
            var dashboardViewModel = new DashboardViewModel(
                dashboardStore,
                workerMonitoringViewModel,
                realtimeMonitoringViewModel,
                outboundSendingMonitoringViewModel,
                _loggerFactory.CreateLogger<DashboardViewModel>(),
                authorization);
            var messageReportingStore = new MessageReportingStore(factory, dialect);
            var reportsViewModel = new ReportsViewModel(
                messageReportingStore,
                _loggerFactory.CreateLogger<ReportsViewModel>(),
                authorization,
                new MessageReadStore(factory, dialect));
            // The license text is formatted as state and message joined by a dash; the null
            // argument is passed positionally as the constructor's sixth parameter.
            var settingsViewModel = new SettingsViewModel(
                dashboardStore,
                $"{productLicense.State} — {productLicense.Message}",
                _loggerFactory.CreateLogger<SettingsViewModel>(),
                authorization,
                productLicense,
                null,
                new MoneyFormatSettingsViewModel(
                    new MoneyFormatSettingsStore(factory, dialect, authorization),
                    authorization,
                    loginViewModel.UserName,
                    _loggerFactory.CreateLogger<MoneyFormatSettingsViewModel>()));
            // Loads the money display options into the shared settings object before any view
            // model is shown, so money values are formatted with the stored options from the first
            // screen.
            var settings = MoneyDisplaySettings.Current;
            settings.Options = await MoneyFormatOptions.LoadAsync(
                new ProductSettingReader(factory, dialect),
                CancellationToken.None).ConfigureAwait(true);
            // These stores and sources are built for the product database only; if an exchange
            // database is configured, several are replaced below with versions that also read from
            // it.
            var accountReadStore = new AccountReadStore(factory, dialect);
            var accountManagementStore = new AccountManagementStore(factory, dialect);
            var accountImportStore = new AccountImportStore(factory, dialect);
            var exchangeConnectionString = ReadEnvironmentSetting("CYRILIA_EXCHANGE_DB");
            ISourceExchangeRateReader? sourceExchangeRateReader = null;
            var manualTemplateSources = new ManualTemplateDataSources(
                accountReadStore,
                new ProductSettingReader(factory, dialect),
                new PublishedExchangeRateStore(factory),
                new NotificationHistoryReportSource(factory, dialect),
                new SchedulerTaskDataStore(factory, dialect));
            // Without an exchange database the catalog stays an unavailable reader and the
            // activation source stays null; both are passed on as they are to the lifecycle store.
            IExchangeAccountCatalogReader exchangeAccountCatalog =
                new UnavailableExchangeAccountCatalogReader();
            IAccountOperationActivationSource? accountOperationActivationSource = null;
            IAccountImportDialogService accountImportDialogs;
            // Without an exchange connection, account import is replaced by an unavailable dialog
            // service that only uses the general dialogs.
            if (string.IsNullOrWhiteSpace(exchangeConnectionString))
            {
                accountImportDialogs = new UnavailableAccountImportDialogService(dialogs);
            }
            else
            {
                // The exchange database uses the same CYRILIA_SQL_DRIVER setting as the product
                // database, so both are opened with the same driver and dialect.
                var (exchangeFactory, exchangeDialect) = CreateSqlAccess(exchangeConnectionString);
                sourceExchangeRateReader = new SourceExchangeRateReader(exchangeFactory);
                // Rebuilt with daily-entry and operation activation sources read from the exchange
                // database, replacing the plain store created above.
                accountManagementStore = new AccountManagementStore(
                    factory,
                    dialect,
                    new DailyEntryActivationSource(exchangeFactory),
                    new AccountOperationActivationSource(exchangeFactory, new ExchangeSchemaProbe(exchangeFactory, exchangeDialect)));
                var exchangeCatalogReader = new ExchangeAccountCatalogReader(exchangeFactory, exchangeDialect);
                exchangeAccountCatalog = exchangeCatalogReader;
                accountOperationActivationSource = new AccountOperationActivationSource(exchangeFactory, new ExchangeSchemaProbe(exchangeFactory, exchangeDialect));
                // The with expression makes a copy of the record in which only the listed sources
                // are replaced; the account reader, settings, published rates, history and
                // scheduler sources are kept from the original.
                manualTemplateSources = manualTemplateSources with
                {
                    Catalog = exchangeCatalogReader,
                    Schema = new ExchangeSchemaProbe(exchangeFactory, exchangeDialect),
                    Statements = new AccountStatementSourceReader(exchangeFactory, exchangeDialect),
                    Balances = new AccountBalanceSourceReader(exchangeFactory, exchangeDialect),
                    Outgoing = new TransfersReceivingSourceReader(exchangeFactory, exchangeDialect),
                    Disbursed = new TransferOperationSourceReader(exchangeFactory, exchangeDialect)
                };
                accountImportDialogs = new WpfAccountImportDialogService(
                    exchangeCatalogReader,
                    accountImportStore,
                    loginViewModel.UserName,
                    _loggerFactory.CreateLogger<AccountImportViewModel>(),
                    authorization);
            }
            // The lifecycle dialogs depend on the catalog and activation source chosen above, so
            // they must be built after the exchange branch.
            var lifecycleDialogs = new AccountLifecycleDialogService(
                accountReadStore,
                exchangeAccountCatalog,
                new AccountLifecycleService(
                    new AccountLifecycleStore(
                        factory,
                        dialect,
                        authorization,
                        exchangeAccountCatalog,
                        accountOperationActivationSource),
                    authorization),
                new AccountOperationLifecycleService(
                    new AccountOperationLifecycleStore(factory, dialect, authorization),
                    authorization),
                new AccountLifecycleReviewService(
                    new AccountLifecycleImpactStore(factory, dialect),
                    authorization),
                loginViewModel.UserName,
                authorization,
                _loggerFactory.CreateLogger<AccountLifecycleViewModel>());
            // The import service is created before the lifecycle dialogs exist, so they are
            // attached afterwards through a property; the unavailable service gets none.
            if (accountImportDialogs is WpfAccountImportDialogService importDialogs)
            {
                importDialogs.LifecycleDialogs = lifecycleDialogs;
            }

            var accountsViewModel = new AccountsViewModel(
                accountReadStore,
                accountManagementStore,
                dialogs,
                accountImportDialogs,
                loginViewModel.UserName,
                _loggerFactory.CreateLogger<AccountsViewModel>(),
                authorization)
            { LifecycleDialogs = lifecycleDialogs };
            var readStore = new MessageReadStore(factory, dialect);
            var incomingReadStore = new IncomingMessageReadStore(factory, dialect);
            // With no active account stored, providerClient is null and that null is handed to the
            // messages and groups view models.
            var activeAccount = await accountStore.LoadActiveAsync(CancellationToken.None).ConfigureAwait(true);
            var providerClient = activeAccount is null
                ? null
                : sessionClientFactory.Create(activeAccount.BaseUrl);
            var providerEndpointSource = new ProductDbProviderEndpointSource(accountStore);
            // This provider and the template clients get the endpoint source and token source
            // rather than a fixed base URL, unlike providerClient, which is fixed to the active
            // account's URL at this point.
            var provider = new DynamicBelritraWhatsAppProvider(_providerHttpClient, providerEndpointSource, tokenSource);
            var outboundOperationsStore = new OutboundOperationsStore(factory, dialect);
            var messagesViewModel = new MessagesViewModel(
                readStore,
                providerClient,
                provider,
                outboundOperationsStore,
                loginViewModel.UserName,
                _loggerFactory.CreateLogger<MessagesViewModel>(),
                incomingReadStore,
                authorization,
                new DynamicBelritraTemplateClient(
                    _providerHttpClient,
                    providerEndpointSource,
                    tokenSource),
                new ManualResendUseCase(new ManualResendStore(factory, dialect)),
                accountReadStore,
                new ManualTemplateDataPreparer(manualTemplateSources),
                new MessageAttentionStore(factory, dialect));
            // Whenever message attention changes, the dashboard and outbound monitoring views are
            // refreshed so their counts follow the messages view.
            messagesViewModel.AttentionChanged += (_, _) =>
            {
                dashboardViewModel.RefreshCommand.Execute(null);
                outboundSendingMonitoringViewModel.RefreshCommand.Execute(null);
            };
            var templateStore = new MessageTemplateStore(factory, dialect);
            var templatesViewModel = new TemplatesViewModel(
                templateStore,
                accountReadStore,
                _loggerFactory.CreateLogger<TemplatesViewModel>(),
                authorization);
            var autoReplyViewModel = new AutoReplyViewModel(
                new AutoReplyManagementStore(factory, dialect),
                dialogs,
                _loggerFactory.CreateLogger<AutoReplyViewModel>(),
                authorization);
            var scheduleStore = new SchedulerStore(factory, dialect);
            var schedulerViewModel = new SchedulerViewModel(
                scheduleStore,
                loginViewModel.UserName,
                _loggerFactory.CreateLogger<SchedulerViewModel>(),
                authorization,
                new ProductSettingReader(factory, dialect),
                workerMonitoringViewModel,
                workerServiceController,
                dialogs);
            var documentsViewModel = new DocumentsViewModel(
                new DocumentTemplateManagementStore(factory, dialect),
                new SkiaStructuredDocumentRenderer(),
                loginViewModel.UserName,
                _loggerFactory.CreateLogger<DocumentsViewModel>(),
                authorization,
                new ProductSettingReader(factory, dialect));
            var groupsViewModel = new GroupsViewModel(
                new GroupManagementStore(factory, dialect),
                providerClient,
                dialogs,
                _loggerFactory.CreateLogger<GroupsViewModel>(),
                authorization)
            {
                AccountLinks = new GroupAccountLinksModel(
                    new GroupAccountReadStore(factory, dialect),
                    accountReadStore,
                    accountManagementStore,
                    authorization,
                    dialogs,
                    _loggerFactory.CreateLogger<GroupAccountLinksModel>())
            };
            var deliveryBindingStore = new TemplateDeliveryBindingStore(factory, dialect);
            var deliveryProducerCatalog = new TemplateProducerCatalogStore(factory, dialect);
            // One template client instance is shared by the daily rule editors, delivery settings,
            // the template workspace and the outbox actions.
            var deliveryTemplateClient = new DynamicBelritraTemplateClient(
                _providerHttpClient,
                providerEndpointSource,
                tokenSource);
            var dailyWorkspace = new DailyEntryRulesWorkspaceStore(factory, dialect, authorization);
            var dailyRuleStore = new DailyEntryDocumentRuleStore(factory, dialect, authorization);

            // Each call returns a new editor over the shared binding store, template client and
            // producer catalog; only the producer kind and the required operation vary.
            TemplateBindingEditorViewModel CreateDeliverySettings(TemplateProducerKind kind, OperationalOperation operation)
                => new TemplateBindingEditorViewModel(
                    deliveryBindingStore,
                    deliveryTemplateClient,
                    deliveryProducerCatalog,
                    kind,
                    authorization,
                    operation);

            // Accounts and groups each get their own rules view model, but both wrap the same rule
            // store and workspace store.
            accountsViewModel.DailyEntryRules = new DailyEntryRulesViewModel(dailyRuleStore, dailyWorkspace, deliveryTemplateClient, authorization);
            groupsViewModel.DailyEntryRules = new DailyEntryRulesViewModel(dailyRuleStore, dailyWorkspace, deliveryTemplateClient, authorization);
            groupsViewModel.DailyEntryWorkspace = dailyWorkspace;
            accountsViewModel.DeliverySettings = CreateDeliverySettings(TemplateProducerKind.AccountOperation, OperationalOperation.ManageTemplates);
            if (accountImportDialogs is WpfAccountImportDialogService setupDialogs)
            {
                // The factory builds an AccountsViewModel over the store passed in as guarded,
                // with a null import dialog service, and gives it its own delivery settings and
                // daily rules while reusing the lifecycle dialogs.
                setupDialogs.ConfigureSetup(
                    accountReadStore,
                    accountManagementStore,
                    guarded => new AccountsViewModel(accountReadStore, guarded, dialogs, null,
                        loginViewModel.UserName,
                        _loggerFactory.CreateLogger<AccountsViewModel>(),
                        authorization)
                    {
                        LifecycleDialogs = lifecycleDialogs,
                        DeliverySettings = CreateDeliverySettings(TemplateProducerKind.AccountOperation,
                            OperationalOperation.ManageTemplates),
                        DailyEntryRules = new DailyEntryRulesViewModel(dailyRuleStore, dailyWorkspace,
                            deliveryTemplateClient, authorization)
                    });
            }

            // Each area gets its own delivery editor; scheduler and auto-reply need their own
            // management operations, while the template defaults require SendMessages.
            groupsViewModel.DeliverySettings = CreateDeliverySettings(TemplateProducerKind.GroupRule, OperationalOperation.ManageTemplates);
            schedulerViewModel.DeliverySettings = CreateDeliverySettings(TemplateProducerKind.ScheduledJob, OperationalOperation.ManageScheduler);
            autoReplyViewModel.DeliverySettings = CreateDeliverySettings(TemplateProducerKind.AutoReplyCommand, OperationalOperation.ManageAutoReply);
            templatesViewModel.DeliverySettings = CreateDeliverySettings(TemplateProducerKind.TypeDefault, OperationalOperation.SendMessages);
            // EditorFactory maps each producer kind to the same operation used in the explicit
            // assignments above. Any other kind, including TypeDefault, maps to SendMessages, so a
            // new kind needs an entry here and in those assignments.
            templatesViewModel.Workspace = new TemplateWorkspaceModel(
                deliveryProducerCatalog,
                deliveryBindingStore,
                deliveryTemplateClient,
                authorization)
            {
                EditorFactory = kind => CreateDeliverySettings(kind, kind switch
                {
                    TemplateProducerKind.AccountOperation => OperationalOperation.ManageTemplates,
                    TemplateProducerKind.GroupRule => OperationalOperation.ManageTemplates,
                    TemplateProducerKind.ScheduledJob => OperationalOperation.ManageScheduler,
                    TemplateProducerKind.AutoReplyCommand => OperationalOperation.ManageAutoReply,
                    _ => OperationalOperation.SendMessages
                }),
                DailyRulesFactory = () => new DailyEntryRulesViewModel(dailyRuleStore, dailyWorkspace,
                    deliveryTemplateClient, authorization)
            };
            // The management store is given the session store so it can work with stored sessions
            // alongside provider records.
            var providerManagementStore = new ProviderManagementStore(factory, dialect, sessionStore);
            var deviceCatalogStore = new WhatsAppDeviceCatalogStore(factory, dialect);
            var providerViewModel = new ProviderViewModel(
                providerManagementStore,
                sessionClientFactory,
                dialogs,
                deviceCatalogStore,
                _loggerFactory.CreateLogger<ProviderViewModel>(),
                authorization)
            {
                Reauthentication = new ProviderSignInDialog(loginUseCase, loginViewModel.UserName, authorization, dialogs)
            };
            // Built from the same options, policy source, orchestrator and worker controller used
            // during startup recovery, so in-app updates follow the same migration path.
            var updateService = new VelopackApplicationUpdateService(
                updateOptions,
                schemaStateProvider,
                compatibilityPolicySource,
                migrationOrchestrator,
                workerServiceController,
                _programPaths,
                _loggerFactory.CreateLogger<VelopackApplicationUpdateService>());
            // CheckOnStartup comes from the update service's options, so the view model decides
            // about a startup check using the same configuration.
            var updateViewModel = new UpdateViewModel(
                updateService,
                updateService.CheckOnStartup,
                _loggerFactory.CreateLogger<UpdateViewModel>(),
                authorization,
                serviceOperationGate);
            var shellViewModel = new ShellViewModel(
                dashboardViewModel,
                reportsViewModel,
                accountsViewModel,
                messagesViewModel,
                templatesViewModel,
                autoReplyViewModel,
                groupsViewModel,
                schedulerViewModel,
                documentsViewModel,
                providerViewModel,
                settingsViewModel,
                updateViewModel,
                loginViewModel.UserName,
                authorization,
                _loggerFactory.CreateLogger<ShellViewModel>(),
                new PublishedExchangeRatesViewModel(
                    new PublishedExchangeRateManagementStore(factory, dialect),
                    new WpfPublishedExchangeRateImportDialog(
                        sourceExchangeRateReader,
                        _loggerFactory.CreateLogger<SourceExchangeRatesViewModel>(),
                        authorization),
                    dialogs,
                    loginViewModel.UserName,
                    _loggerFactory.CreateLogger<PublishedExchangeRatesViewModel>(),
                    authorization),
                new OutboxActionsViewModel(
                    messagesViewModel,
                    deliveryTemplateClient,
                    new MessageTemplateDialogService(
                        templateStore,
                        accountReadStore,
                        deliveryTemplateClient,
                        authorization),
                    authorization),
                new SourceHealthViewModel(
                    manualTemplateSources.Schema,
                    authorization));

            // Runs at Background priority every 15 seconds, so a license file change or expiry can
            // change authorization while the application is running.
            _licenseRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // Each call reloads the license from disk and updates the shared authorization with
            // isAuthenticated true, so every view model holding that policy sees the new license
            // state.
            settingsViewModel.LicenseReader = () =>
            {
                var currentLicense = ProductLicenseVerifier.Load(_programPaths.RootDirectory,
                    ReadBooleanSetting("CYRILIA_LICENSE_ENFORCEMENT"));
                authorization.Update(CreateOperationalAccessState(currentLicense, isAuthenticated: true));
                return currentLicense;
            };
            // Each tick re-reads the license through the reader above and pushes the result to the
            // settings view; a failure thrown here goes to the dispatcher handler.
            _licenseRefreshTimer.Tick += (_, _) =>
            {
                settingsViewModel.UpdateProductLicense(settingsViewModel.LicenseReader());
            };
            _licenseRefreshTimer.Start();
            var shell = new MainWindow(shellViewModel, true);
            MainWindow = shell;
            // Switched only after MainWindow is assigned, so closing the shell from now on ends
            // the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            shell.Show();
            _logger?.Information("Desktop main window opened successfully.");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Logs before anything is released, while the logging pipeline is still fully open.
            _logger?.Information("Desktop application is stopping. ExitCode={ExitCode}.", e.ApplicationExitCode);
            _licenseRefreshTimer?.Stop();
            _providerHttpClient?.Dispose();
            // Disposes only the Microsoft logging wrapper; the Serilog pipeline stays open until
            // the last line.
            _loggerFactory.Dispose();
            // The handlers are detached before base.OnExit so an error raised during exit does not
            // attempt another notice or shutdown.
            DispatcherUnhandledException -= OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            base.OnExit(e);
            _logging?.Dispose();
        }

        /// <summary>
        /// The signed-in user (the provider account's sign-in is the only one) gets Administrator,
        /// which every Manage* operation requires; everyone else gets None. Features are copied
        /// into an array for the state.
        /// </summary>
        private static OperationalAccessState CreateOperationalAccessState(
            ProductLicenseSnapshot license,
            bool isAuthenticated)
            => new(
                isAuthenticated,
                isAuthenticated ? ApplicationUserRole.Administrator : ApplicationUserRole.None,
                license.OperationalUseAllowed,
                license.State.ToString(),
                license.Message,
                license.Features.ToArray());

        /// <summary>
        /// Marking the exception handled stops WPF's default crash, so the user sees the notice and
        /// the process exits through Shutdown(-1).
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger?.Fatal(e.Exception, "Unhandled Desktop dispatcher exception.");
            e.Handled = true;
            ShowFatalErrorAndShutdown();
        }

        /// <summary>
        /// This event can fire on any thread, and ExceptionObject may not be an Exception, in which
        /// case null is logged as the exception; the shutdown is marshalled to the UI thread in the
        /// method called next.
        /// </summary>
        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logger?.Fatal(e.ExceptionObject as Exception, "Unhandled application-domain exception. IsTerminating={IsTerminating}.", e.IsTerminating);
            ShowFatalErrorAndShutdown();
        }

        /// <summary>
        /// SetObserved keeps the exception from being escalated. The event is raised off the UI
        /// thread, so the warning is queued on the dispatcher, and the process keeps running.
        /// </summary>
        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            _logger?.Error(e.Exception, "Unobserved Desktop task exception.");
            e.SetObserved();
            // The flag is set even when shutdown has already started, so no background notice
            // appears after that point.
            if (Interlocked.Exchange(ref _backgroundErrorNoticeShown, 1) != 0 || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            _ = Dispatcher.BeginInvoke(new Func<MessageBoxResult>(() =>
                ApplicationMessageBox.Show(
                    "تعذر إكمال عملية في الخلفية. يمكنك متابعة العمل، وإذا تكررت المشكلة فأعد تشغيل البرنامج وتواصل مع الدعم.",
                    "Cyrilia.WhatsApp - تنبيه",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning)));
        }

        /// <summary>
        /// The first caller wins the flag. On the UI thread it notifies right away; elsewhere it
        /// queues the work, unless the dispatcher is already shutting down, in which case nothing
        /// is shown.
        /// </summary>
        private void ShowFatalErrorAndShutdown()
        {
            if (Interlocked.Exchange(ref _fatalErrorNoticeShown, 1) != 0)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                NotifyAndShutdown();
                return;
            }

            if (!Dispatcher.HasShutdownStarted)
            {
                _ = Dispatcher.BeginInvoke(new Action(NotifyAndShutdown));
            }
        }

        /// <summary>
        /// The finally block makes shutdown happen even if showing the message box throws; it is
        /// skipped when a shutdown is already under way.
        /// </summary>
        private void NotifyAndShutdown()
        {
            try
            {
                ApplicationMessageBox.Show(
                    "حدث خطأ غير متوقع وتعذر على البرنامج المتابعة بأمان. تم تسجيل التفاصيل الفنية، وسيتم إغلاق البرنامج.",
                    "Cyrilia.WhatsApp - خطأ غير متوقع",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                if (!Dispatcher.HasShutdownStarted)
                {
                    Shutdown(-1);
                }
            }
        }

        /// <summary>
        /// Three dispositions get a message built from the schema numbers and the application
        /// version. For example, DatabaseMigrationRequired with current schema 5, target 7 and
        /// version 2.1 names all three values. Any other disposition uses the decision's own
        /// message.
        /// </summary>
        private static string CurrentCompatibilityMessage(
            UpdateCompatibilityDecision decision,
            string applicationVersion)
            => decision.Disposition switch
            {
                UpdateCompatibilityDisposition.DatabaseMigrationRequired =>
                    $"الإصدار {applicationVersion} يتطلب Product DB schema {decision.TargetProductSchema}، بينما القاعدة الحالية schema {decision.CurrentProductSchema}.\n\nلن يبدأ البرنامج قبل ترقية القاعدة بطريقة آمنة.",
                UpdateCompatibilityDisposition.BlockedSchemaTooOld =>
                    $"Product DB schema {decision.CurrentProductSchema} أقدم من الحد الأدنى {decision.MinProductSchema} الذي يدعمه الإصدار {applicationVersion}.",
                UpdateCompatibilityDisposition.BlockedUnsafeDowngrade =>
                    $"تم منع تشغيل إصدار أقدم على قاعدة أحدث. Product DB schema={decision.CurrentProductSchema}, أقصى schema للإصدار {applicationVersion} هو {decision.TargetProductSchema}.",
                _ => decision.Message
            };

        /// <summary>
        /// Defaults to SqlClient when the setting is unset, and matches case-insensitively, so odbc
        /// selects ODBC with positional parameters. SqlClient uses named parameters, and any other
        /// value throws.
        /// </summary>
        private static (ISqlConnectionFactory Factory, ISqlCommandDialect Dialect) CreateSqlAccess(string connectionString)
        {
            switch ((ReadEnvironmentSetting("CYRILIA_SQL_DRIVER") ?? "SqlClient").Trim())
            {
                case var value when value.Equals("Odbc", StringComparison.OrdinalIgnoreCase):
                    return (new OdbcConnectionFactory(connectionString), new PositionalOdbcCommandDialect());
                case var value when value.Equals("SqlClient", StringComparison.OrdinalIgnoreCase):
                    return (new SqlClientConnectionFactory(connectionString), new NamedSqlCommandDialect());
                default:
                    throw new InvalidOperationException("CYRILIA_SQL_DRIVER must be SqlClient or Odbc.");
            }
        }

        /// <summary>
        /// Looks up the process value first, then the user value, then the machine value, and
        /// returns the first non-blank one trimmed. For example, an unset process value and a user
        /// value of "  Odbc " give "Odbc"; if all three are blank or unset, it returns null.
        /// </summary>
        private static string? ReadEnvironmentSetting(string name)
        {
            foreach (var value in new[]
                     {
                         Environment.GetEnvironmentVariable(name),
                         Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User),
                         Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine)
                     })
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Unset or blank gives the fallback. Any other value is true only for true, 1 or yes in
        /// any case, so on or 2 reads as false, not as the fallback.
        /// </summary>
        private static bool ReadBooleanSetting(string name, bool fallback = false)
        {
            var value = ReadEnvironmentSetting(name);
            return string.IsNullOrWhiteSpace(value)
                ? fallback
                : value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("1", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
