/*
 * Runs the Worker process. It resolves the data paths and logging, loads the .env configuration,
 * chooses the SQL driver and provider mode, and checks the Product DB schema. Only then does it
 * build a generic host whose hosted services are WorkerLoop instances, each running one callback
 * at a fixed interval. CreateLoops wires the stores and use cases behind each loop. The loops that
 * claim queued work share one lease owner, made from the service name and an instance id that is
 * new for each process. Optional parts are turned on by environment variables, read through
 * Setting and Flag once the .env bootstrap has run.
 */
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Configuration;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Accounts;
using Cyrilia.WhatsApp.Infrastructure.Exchange.AutoReply;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Compatibility;
using Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Infrastructure.Windows;
using Cyrilia.WhatsApp.Infrastructure.Windows.Security;
using Cyrilia.WhatsApp.Observability;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;
using Cyrilia.WhatsApp.Provider.Fake;
using Cyrilia.WhatsApp.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace Cyrilia.WhatsApp.Worker;

internal static class Program
{
    /// <summary>
    /// The most rows a claiming, scanning or generating loop handles in one pass.
    /// </summary>
    private const int BatchSize = 100;
    /// <summary>
    /// Interval of every loop except the heartbeat.
    /// </summary>
    private static readonly TimeSpan WorkInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long claimed rows stay leased to this process; once a lease expires, the LeaseRecovery
    /// loop makes those rows available again.
    /// </summary>
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Exit codes follow the ProductDbInstaller: 2 configuration missing or invalid, 3 schema not
    /// safe, 4 Product DB unreachable or unreadable.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // A Windows service must name its data root with --data-root; a console run may use
        // CYRILIA_DATA_ROOT.
        string? dataRoot = args.SkipWhile(arg => arg != "--data-root").Skip(1).FirstOrDefault();
        // dataRoot is the argument after the first --data-root, or null when that flag is absent
        // or is the last argument.
        CyriliaProgramPaths paths = CyriliaProgramPaths.Resolve(dataRoot, WindowsServiceHelpers.IsWindowsService());
        using LoggingRuntime logging = CyriliaLogging.Start("Worker", paths.RootDirectory);
        // One Serilog-backed factory serves the startup logger and every logger created for the
        // loops and use cases.
        using var loggerFactory = new SerilogLoggerFactory(logging.Logger);
        Microsoft.Extensions.Logging.ILogger logger = loggerFactory.CreateLogger("Cyrilia.WhatsApp.Worker");
        // A .env the bootstrap refuses, a missing CYRILIA_PRODUCT_DB, or an unknown driver or
        // provider mode is logged, and the Worker does not start.
        string driver;
        ISqlConnectionFactory factory;
        ISqlCommandDialect dialect;
        bool belritra;
        try
        {
            // Runs before any Setting call, so values it loads are visible when those variables
            // are read.
            DotEnvBootstrap.LoadForApplication(paths.ConfigDirectory, paths.IsVelopackInstalled);
            string productDb = Setting("CYRILIA_PRODUCT_DB")
                ?? throw new InvalidOperationException("CYRILIA_PRODUCT_DB is not configured in the system environment or .env file.");
            // When the variable is absent, SqlClient is used; CreateSqlAccess rejects any name
            // other than SqlClient or Odbc.
            driver = (Environment.GetEnvironmentVariable("CYRILIA_SQL_DRIVER") ?? "SqlClient").Trim();
            (factory, dialect) = CreateSqlAccess(productDb, driver);
            belritra = IsBelritraMode();
        }
        catch (Exception exception) when (exception is DotEnvConfigurationException or InvalidOperationException)
        {
            // Only the exception message is logged; these exceptions describe configuration, not a
            // code path.
            logger.LogError("{Reason} The Worker does not start.", exception.Message);
            return 2;
        }

        // The same name identifies the Windows service, the heartbeat rows and the lease owner
        // prefix.
        string serviceName = Setting("CYRILIA_WORKER_SERVICE_NAME") ?? "Cyrilia.WhatsApp.Worker";
        return await RunAsync(
            cancellationToken => WorkerProductSchemaGuard.EvaluateAsync(factory, cancellationToken),
            () =>
            {
                HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
                // AddWindowsService takes effect only when the process runs as a Windows service;
                // a console run is unaffected.
                builder.Services.AddWindowsService(options => options.ServiceName = serviceName);
                // Clearing the default providers sends the host's own logging only to the Serilog
                // logger.
                builder.Logging.ClearProviders().AddSerilog(logging.Logger);
                // Each loop is registered as a ready-made singleton instance, so the host starts
                // and stops these exact objects.
                foreach (WorkerLoop loop in CreateLoops(factory, dialect, driver, belritra, serviceName, loggerFactory))
                {
                    builder.Services.AddSingleton<IHostedService>(loop);
                }
                return builder.Build();
            },
            logger).ConfigureAwait(false);
    }

    /// <summary>
    /// The host, and with it every loop, is created only after the schema guard calls the Product
    /// DB safe.
    /// </summary>
    internal static async Task<int> RunAsync(
        Func<CancellationToken, Task<UpdateCompatibilityDecision>> checkSchema,
        Func<IHost> createHost,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        UpdateCompatibilityDecision decision;
        try
        {
            // The schema check gets CancellationToken.None, so startup cannot interrupt it.
            decision = await checkSchema(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any exception from the check, including a cancellation, gives exit code 4.
            logger.LogError(exception, "The Product database can't be reached or its schema can't be read; the Worker does not start.");
            return 4;
        }

        if (!decision.IsSafe)
        {
            logger.LogError("Product DB schema is not safe for this Worker ({Disposition}): {Reason} The Worker does not start.", decision.Disposition, decision.Message);
            return 3;
        }

        // A safe decision still logs its message, so the log records why the schema was accepted.
        logger.LogInformation("{Reason}", decision.Message);
        using IHost host = createHost();
        // Returns when the host stops, for example on service stop; the process then exits with 0.
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }

    private static List<WorkerLoop> CreateLoops(
        ISqlConnectionFactory factory,
        ISqlCommandDialect dialect,
        string driver,
        bool belritra,
        string serviceName,
        ILoggerFactory loggerFactory)
    {
        Microsoft.Extensions.Logging.ILogger logger = loggerFactory.CreateLogger("Cyrilia.WhatsApp.Worker");
        var health = new WorkerRuntimeHealthStore(factory, dialect);
        var identity = new WorkerHeartbeatIdentity(
            serviceName,
            Guid.NewGuid(),
            Environment.MachineName,
            Environment.ProcessId,
            typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0.0");
        // The heartbeat loop also gets a callback that marks this instance, by service name and
        // instance id, as stopped.
        List<WorkerLoop> loops =
        [
            new("Heartbeat", HeartbeatInterval, ct => health.PublishHeartbeatAsync(identity, ct), logger,
                ct => health.MarkStoppedAsync(serviceName, identity.InstanceId, ct))
        ];

        // Sending goes through the provider that CYRILIA_PROVIDER_MODE names.
        string leaseOwner = serviceName + ":" + identity.InstanceId.ToString("N");
        // The plan features ("Send Files") come from the active provider account in Belritra mode;
        // the Fake provider enables them all.
        IWhatsAppProvider provider;
        // Stays null in Fake mode, which leaves template submission out of dispatch and the
        // TemplateFollowUp loop unregistered.
        IProviderTemplateClient? templateClient = null;
        IProviderFeatureSource features;
        if (belritra)
        {
            // One HttpClient serves both the message provider and the template client.
            HttpClient http = BelritraHttpClientFactory.Create(Flag("CYRILIA_BELRITRA_ACCEPT_ANY_CERTIFICATE"));
            // The endpoint source reads the active provider account and also serves as the feature
            // source below.
            var endpoints = new ProductDbProviderEndpointSource(new ProviderAccountStore(factory, dialect));
            // Session access tokens are read from the Product DB through a DPAPI machine-scope
            // protector.
            var tokens = new ProviderSessionAccessTokenSource(new ProviderSessionStore(factory, dialect, new WindowsDpapiMachineSecretProtector()));
            provider = new DynamicBelritraWhatsAppProvider(http, endpoints, tokens);
            templateClient = new DynamicBelritraTemplateClient(http, endpoints, tokens);
            features = endpoints;
            // The live incoming connection needs both Belritra mode and this flag.
            if (Flag("CYRILIA_ENABLE_PROVIDER_LIVE_CONNECTION"))
                loops.Add(CreateIncomingLoop(factory, dialect, endpoints, tokens, identity, loggerFactory, logger));
        }
        else
        {
            provider = new FakeWhatsAppProvider();
            features = new AlwaysEnabledProviderFeatureSource();
        }

        var outbound = new OutboundQueueStore(factory, dialect);
        var router = new WhatsAppDeviceRouter(factory, dialect);
        var templateQueue = new OutboundTemplateQueueStore(factory, dialect);
        // Dispatch receives null here when no template client exists.
        SubmitOutboundTemplateUseCase? templates = templateClient is null
            ? null
            : new SubmitOutboundTemplateUseCase(templateQueue, outbound, templateClient, new TemplateExecutionOptions(LeaseDuration), router);
        var dispatch = new DispatchOutboundMessagesUseCase(outbound, provider, DispatchOptions(belritra), router, templates,
            loggerFactory.CreateLogger<DispatchOutboundMessagesUseCase>(), new DailyEntryDispatchGuard(factory, dialect));
        // Each pass claims up to BatchSize outbound messages under leaseOwner for LeaseDuration.
        loops.Add(new("OutboundDispatch", WorkInterval, ct => dispatch.ExecuteAsync(leaseOwner, LeaseDuration, BatchSize, ct), logger));
        var requests = new AutoReplyRequestQueueStore(factory, dialect);
        var incoming = new IncomingMessageQueueStore(factory, dialect);
        // The four recoveries run one after another; if one throws, the later ones are skipped for
        // that pass.
        loops.Add(new("LeaseRecovery", WorkInterval, async ct =>
        {
            await outbound.RecoverExpiredLeasesAsync(ct).ConfigureAwait(false);
            await templateQueue.RecoverExpiredAsync(ct).ConfigureAwait(false);
            await incoming.RecoverExpiredAsync(ct).ConfigureAwait(false);
            await requests.RecoverExpiredAsync(ct).ConfigureAwait(false);
        }, logger));
        // Persisted incoming messages become auto-reply requests; a failing message is retried on
        // the outbound retry policy by its attempt count, then failed for good.
        var processIncoming = new ProcessIncomingMessageUseCase(new AutoReplyCatalogStore(factory, dialect), new AutoReplyAccountResolver(factory, dialect), incoming);
        loops.Add(new("IncomingMessages", WorkInterval, async ct =>
        {
            // Claimed messages are leased to this process, so the claim and the FailAsync call
            // below must use this message's lease token.
            foreach (ClaimedIncomingMessage message in await incoming.ClaimAsync(leaseOwner, LeaseDuration, BatchSize, ct).ConfigureAwait(false))
            {
                // Each message is handled on its own, so one failure does not stop the rest of the
                // batch; a cancellation still ends the pass.
                try { await processIncoming.ExecuteAsync(message, ct).ConfigureAwait(false); }
                catch (Exception exception) when (!ct.IsCancellationRequested)
                {
                    logger.LogWarning(exception, "Incoming message {IncomingMessageId} could not be processed.", message.IncomingMessageId);
                    // Every processing failure counts as a TransientFailure, so only the attempt
                    // count decides between a retry and dead-lettering.
                    var decision = RetryPolicyCalculator.Decide(ProviderResultClass.TransientFailure, message.AttemptCount, DateTime.UtcNow, RetryPolicy.Default);
                    // Retry is true unless the decision is DeadLetter. With no next time given,
                    // the message becomes available again at once.
                    await incoming.FailAsync(message.IncomingMessageId, message.LeaseToken, decision.NextState != OutboundMessageState.DeadLetter,
                        decision.NextAvailableUtc ?? DateTime.UtcNow, exception.Message, ct).ConfigureAwait(false);
                }
            }
        }, logger));
        if (templateClient is not null)
        {
            var followUp = new FollowUpOutboundTemplateRequestsUseCase(templateQueue, templateClient);
            loops.Add(new("TemplateFollowUp", WorkInterval, ct => followUp.ExecuteAsync(leaseOwner, LeaseDuration, BatchSize, ct), logger));
        }

        // The renderer and the versioned document renderer are shared by generation, auto-replies
        // and the scheduler.
        var renderer = new SkiaStructuredDocumentRenderer();
        var templateStore = new DocumentTemplateManagementStore(factory, dialect);
        var documents = new VersionedDocumentRenderer(templateStore, renderer);
        // Off unless the flag is set; when on, transfer and daily-entry message generation run as
        // separate loops.
        if (Flag("CYRILIA_ENABLE_TRANSFER_GENERATION"))
        {
            var transfers = new TransferGenerationPipeline(
                new GenerateTransferMessagesUseCase(new TransferMessageStore(factory, dialect), renderer),
                new RenderTransferAttachmentsUseCase(new TransferAttachmentStore(factory, dialect), renderer));
            var dailyEntries = new GenerateDailyEntryMessagesUseCase(
                new DailyEntryMessageStore(factory, dialect), new DailyEntrySourceVerifier(factory, dialect),
                attachments: new RenderDailyEntryAttachmentsUseCase(documents));
            loops.Add(new("TransferGeneration", WorkInterval, ct => transfers.ExecuteAsync(BatchSize, ct), logger));
            loops.Add(new("DailyEntryGeneration", WorkInterval, ct => dailyEntries.ExecuteAsync(BatchSize, ct), logger));
        }

        // System-menu and static-text requests are answered always; business queries are claimed
        // only while the Exchange database is configured.
        var systemReplies = new HandleSystemAutoReplyUseCase(new AutoReplyCatalogStore(factory, dialect), requests, new NotificationActivationStore(factory, dialect));
        // Exactly one AutoReplyRequests loop is added, by either branch below. BusinessDate is
        // built from DateTime.Today on each pass, so it follows the local date past midnight.
        void AddAutoReplies(ProcessAutoReplyRequestsUseCase autoReplies, bool business) => loops.Add(new("AutoReplyRequests", WorkInterval,
            ct => autoReplies.ExecuteAsync(leaseOwner, LeaseDuration, BatchSize, business, BusinessDate.FromDateTime(DateTime.Today), ct), logger));
        string? exchangeDb = Setting("CYRILIA_EXCHANGE_DB");
        // Without an Exchange database, the business handlers are passed as null and the method
        // returns early, so the scheduler and every Exchange scan loop are left out.
        if (exchangeDb is null)
        {
            logger.LogWarning("CYRILIA_EXCHANGE_DB is not configured; the Exchange source scans and business auto-replies do not run.");
            AddAutoReplies(new(requests, systemReplies, null, null, null, null, null, null, loggerFactory.CreateLogger<ProcessAutoReplyRequestsUseCase>()), false);
            return loops;
        }

        (ISqlConnectionFactory exchangeFactory, ISqlCommandDialect exchangeDialect) = CreateSqlAccess(exchangeDb, driver);
        // One probe serves auto-replies, the scheduler and the scans; each scan pass probes again,
        // so schema changes are picked up without a restart.
        var probe = new ExchangeSchemaProbe(exchangeFactory, exchangeDialect);
        // Events found in the Exchange database are ingested into the Product DB through this
        // store.
        var ingest = new BusinessEventIngestStore(factory, dialect);
        // Only rows dated from the day the Worker started are scanned, so a first run does not
        // notify the whole accounting history.
        DateTime scanFrom = DateTime.Today;
        // Auto-reply requests are answered from the Exchange database.
        var selection = new AutoReplyAccountSelectionService(new AutoReplyAccountCandidateStore(factory, dialect),
            new ExchangeAccountCatalogReader(exchangeFactory, exchangeDialect));
        var settings = new ProductSettingReader(factory, dialect);
        var bindings = new TemplateDeliveryBindingResolver(new TemplateDeliveryBindingStore(factory, dialect));
        // Six business handlers follow the system handler. Each one that reads balances or
        // statements goes through the probe and account selection first.
        AddAutoReplies(new(
            requests,
            systemReplies,
            new HandleAccountBalanceAutoReplyUseCase(selection, new AccountBalanceSourceReader(exchangeFactory, exchangeDialect), probe, settings, requests),
            new HandleBalanceConfirmationAutoReplyUseCase(selection, new AccountBalanceSourceReader(exchangeFactory, exchangeDialect), probe, documents, features, settings, requests, bindings),
            new HandleStatementAutoReplyUseCase(selection, new AccountStatementSourceReader(exchangeFactory, exchangeDialect), probe, documents, features, settings, requests, bindings),
            new HandleLastActivityAutoReplyUseCase(selection, new LastAccountActivitySourceReader(exchangeFactory, exchangeDialect), probe, requests, settings),
            new HandleExchangeRatesAutoReplyUseCase(new PublishedExchangeRateStore(factory), documents, features, settings, requests, bindings),
            new HandleNotificationHistoryAutoReplyUseCase(selection, new NotificationHistoryReportSource(factory, dialect), documents, features, settings, requests, bindings),
            loggerFactory.CreateLogger<ProcessAutoReplyRequestsUseCase>()), true);
        var tasks = new SchedulerTaskDataStore(factory, dialect);
        // The scheduler's content factory reads from both databases and renders documents with the
        // shared template store and renderer.
        var scheduler = new ScheduledJobExecutioner(new SchedulerStore(factory, dialect), new ScheduledTaskCatalogHandler(tasks,
            new ScheduledFinancialTaskContentFactory(probe, new AccountBalanceSourceReader(exchangeFactory, exchangeDialect),
                new AccountStatementSourceReader(exchangeFactory, exchangeDialect), new PublishedExchangeRateStore(factory), settings, features, tasks,
                templateStore, renderer, bindings, new ExchangeAccountCatalogReader(exchangeFactory, exchangeDialect))),
            loggerFactory.CreateLogger<ScheduledJobExecutioner>());
        // Scheduled jobs run only while Scheduler.IsEnabled (dbo.ProductSetting) is on, as the
        // Desktop's scheduler page tells the operator.
        loops.Add(new("Scheduler", WorkInterval, async ct =>
        {
            // Read on every pass, so turning the setting on or off takes effect within one
            // interval; an absent setting counts as off.
            if (await settings.GetBooleanAsync("Scheduler.IsEnabled", false, ct).ConfigureAwait(false))
                await scheduler.ExecuteAsync(leaseOwner, LeaseDuration, BatchSize, ct).ConfigureAwait(false);
        }, logger));

        // Unlike the other flags, this one defaults to true.
        if (Flag("CYRILIA_ENABLE_DAILY_ENTRIES_SCAN", true))
        {
            var runtime = new DailyEntriesRuntimeStore(factory, dialect);
            var reader = new DailyEntriesSourceReader(exchangeFactory, exchangeDialect);
            var scan = new DailyEntriesScanUseCase(reader, ingest);
            // The observation cycle pages through the same sources, recording what the check
            // before sending reads.
            var observation = new DailyEntryObservationCycleUseCase(reader, new DailyEntryObservationStore(factory, dialect));
            // Runs run once for each source variant the probed schema supports, with that
            // variant's cursor and enabled accounts. ProbeAsync throws on an incompatible schema,
            // which fails the whole pass.
            async Task EachSourceAsync(Func<DailyEntryReadRequest, Task> run, CancellationToken ct)
            {
                (ExchangeSchemaFlavor flavor, ExchangeSchemaCompatibility schema) = await ProbeAsync(probe, ct).ConfigureAwait(false);
                DailyEntrySourceVariant[] variants = schema.SupportsDetailedAccounts
                    ? [DailyEntrySourceVariant.StandardAccount, DailyEntrySourceVariant.DetailedAccount]
                    : [DailyEntrySourceVariant.StandardAccount];
                foreach (DailyEntrySourceVariant variant in variants)
                {
                    // State is loaded on each pass, so account and document selections changed in
                    // the Product DB apply on the next pass.
                    DailyEntriesSourceState state = await runtime.LoadSourceStateAsync(flavor, variant, ct).ConfigureAwait(false);
                    // The source SQL needs at least one account in its IN list.
                    if (state.EnabledAccountIds.Count == 0) continue;
                    // scanFrom bounds the date of rows scanned, while the cursor marks progress
                    // within them.
                    await run(new DailyEntryReadRequest(flavor, variant, state.Cursor, scanFrom, state.EnabledAccountIds,
                        state.ScanAllDocuments, state.AllowedDocumentIds, state.AllowedDocumentNames, BatchSize)).ConfigureAwait(false);
                }
            }
            // The scan and the observation loops each probe and load source state on their own,
            // with separate cursors through the same reader.
            loops.Add(new("DailyEntriesScan", WorkInterval, ct => EachSourceAsync(request => scan.ExecuteAsync(request, ct), ct), logger));
            loops.Add(new("DailyEntryObservation", WorkInterval, ct => EachSourceAsync(request => observation.ExecuteAsync(request, ct), ct), logger));
        }

        // Off unless the flag is set.
        if (Flag("CYRILIA_ENABLE_TRANSFER_SHADOW_SCAN"))
        {
            var runtime = new TransferRuntimeStore(factory, dialect);
            var receiving = new TransfersReceivingScanUseCase(
                new TransfersReceivingSourceReader(exchangeFactory, exchangeDialect), ingest, new TransferReviewStore(factory, dialect));
            var operations = new TransferOperationScanUseCase(new TransferOperationSourceReader(exchangeFactory, exchangeDialect), ingest);
            loops.Add(new("TransfersReceivingScan", WorkInterval, async ct =>
            {
                (ExchangeSchemaFlavor flavor, ExchangeSchemaCompatibility schema) = await ProbeAsync(probe, ct).ConfigureAwait(false);
                // A schema without transfers receiving skips this pass quietly instead of failing.
                if (!schema.SupportsTransfersReceiving) return;
                // Opens an Exchange connection on every pass to derive the identity that scopes
                // the cursor and tags the rows.
                string identity = await SourceIdentityAsync(exchangeFactory, ct).ConfigureAwait(false);
                TransferSourceState state = await runtime.LoadAsync(CursorCode(TransferReceivingCandidate.SourceCode, identity, flavor),
                    TransferReceivingCandidate.EventType, false, ct).ConfigureAwait(false);
                if (state.EnabledAccountIds.Count == 0) return;
                // The request carries the current year and the identity, so rows read by this pass
                // are tagged with their source.
                await receiving.ExecuteAsync(new TransferReceivingReadRequest(flavor, state.CursorTransferId, scanFrom, state.EnabledAccountIds, BatchSize,
                    state.UseIncomingCurrencyInExchange, state.ReferenceExpressRequired, state.AllowMissingSyncReference, DateTime.Today.Year)
                    { SourceIdentity = identity }, ct).ConfigureAwait(false);
            }, logger));
            loops.Add(new("TransferOperationScan", WorkInterval, async ct =>
            {
                (ExchangeSchemaFlavor flavor, ExchangeSchemaCompatibility schema) = await ProbeAsync(probe, ct).ConfigureAwait(false);
                string identity = await SourceIdentityAsync(exchangeFactory, ct).ConfigureAwait(false);
                // Each operation is scanned only when the probed schema supports it, under its own
                // scoped cursor.
                foreach ((TransferSourceOperation operation, bool supported) in new[]
                {
                    (TransferSourceOperation.TransfersDelivering, schema.SupportsTransfersDelivering),
                    (TransferSourceOperation.TransfersIncoming, schema.SupportsTransfersIncoming),
                    (TransferSourceOperation.TransfersExchangers, schema.SupportsAccountSettledTransfers)
                })
                {
                    if (!supported) continue;
                    TransferSourceState state = await runtime.LoadAsync(CursorCode(operation.SourceCode(), identity, flavor), operation.EventType(), true, ct).ConfigureAwait(false);
                    if (state.EnabledAccountIds.Count == 0) continue;
                    await operations.ExecuteAsync(new TransferOperationReadRequest(operation, flavor, state.CursorTransferId, scanFrom, state.EnabledAccountIds,
                        state.ScanAllDocuments, state.AllowedDocumentNames, BatchSize, state.UseIncomingCurrencyInExchange), ct).ConfigureAwait(false);
                }
            }, logger));
        }

        return loops;
    }

    /// <summary>
    /// No device or route exists in Fake mode (the Desktop writes them from Belritra sessions), so a
    /// message that names no session goes to the Fake provider, which accepts any device id, under
    /// this one; Belritra mode has no default.
    /// </summary>
    internal static OutboundDispatchOptions DispatchOptions(bool belritra)
        => new(Flag("CYRILIA_ENABLE_TRANSFER_LIVE_SEND"), RetryPolicy.Default, belritra ? null : "fake");

    /// <summary>
    /// Listens to the Belritra hub at the active account's address, storing each delivery before it
    /// is acknowledged; one that can't be stored is released for redelivery. A pass ends when the
    /// connection closes, and the next one connects again.
    /// </summary>
    private static WorkerLoop CreateIncomingLoop(ISqlConnectionFactory factory, ISqlCommandDialect dialect, IProviderEndpointSource endpoints,
        IProviderAccessTokenSource tokens, WorkerHeartbeatIdentity identity, ILoggerFactory loggerFactory, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Deliveries are stored through this use case in the Product DB before they are
        // acknowledged.
        var persist = new PersistIncomingMessageUseCase(new IncomingMessageStore(factory, dialect));
        var company = new CompanyProfileStore(factory, dialect);
        var health = new ProviderRealtimeHealthPublisher(new ProviderRealtimeHealthStore(factory, dialect), identity, logger);
        // The certificate flag is applied to the realtime connection as well as to the HttpClient.
        BelritraRealtimeOptions options = BelritraRealtimeOptions.Create(true) with { AcceptAnyCertificate = Flag("CYRILIA_BELRITRA_ACCEPT_ANY_CERTIFICATE") };
        return new("ProviderIncoming", WorkInterval, async ct =>
        {
            // The base URL is read on every pass, so a change of active account takes effect on
            // the next connection; await using disposes the client when the pass ends.
            await using var client = new BelritraRealtimeMessageClient(BelritraProviderOptions.Create(await endpoints.GetBaseUrlAsync(ct).ConfigureAwait(false)),
                tokens, options, health, loggerFactory.CreateLogger<BelritraRealtimeMessageClient>());
            // The company's default calling code is loaded once per connection and used to map
            // every delivery it receives.
            string callingCode = (await company.LoadAsync(ct).ConfigureAwait(false)).DefaultCountryCallingCode;
            await foreach (ProviderIncomingDelivery delivery in client.ListenAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await persist.ExecuteAsync(ProviderIncomingMapper.Map(delivery.Message, callingCode), ct).ConfigureAwait(false);
                    await delivery.AcknowledgeAsync(ct).ConfigureAwait(false);
                }
                catch (Exception exception) when (!ct.IsCancellationRequested)
                {
                    logger.LogWarning(exception, "Incoming provider message could not be stored; it is released for redelivery.");
                    // On cancellation the exception propagates instead, and the delivery is
                    // neither acknowledged nor released.
                    await delivery.ReleaseAsync(ct).ConfigureAwait(false);
                }
            }
        }, logger);
    }

    private static async Task<(ExchangeSchemaFlavor Flavor, ExchangeSchemaCompatibility Schema)> ProbeAsync(IExchangeSchemaProbe probe, CancellationToken cancellationToken)
    {
        ExchangeSchemaCompatibility schema = await probe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        // Both IsCompatible and a known flavor are required; otherwise the exception lists the
        // missing objects and columns, joined by commas.
        return schema.IsCompatible && schema.SchemaFlavor is ExchangeSchemaFlavor flavor
            ? (flavor, schema)
            : throw new InvalidOperationException("The Exchange database schema is not compatible: " + string.Join(", ", schema.MissingObjects.Concat(schema.MissingColumns)));
    }

    /// <summary>
    /// The transfer readers tag rows with this identity of the Exchange database, and the ingest
    /// store keeps their cursor under the scoped code built from it.
    /// </summary>
    private static async Task<string> SourceIdentityAsync(ISqlConnectionFactory exchangeFactory, CancellationToken cancellationToken)
    {
        // The connection is opened only to read its DataSource and Database, which feed the
        // identity.
        await using DbConnection connection = await exchangeFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        return AccountSourceIdentity.Derive(connection.DataSource, connection.Database, AccountSourceIdentity.AccountSchema);
    }

    /// <summary>
    /// The third part joins the source code and the flavor's byte value; for a flavor whose value
    /// is 2, it is the source code followed by ":2".
    /// </summary>
    private static string CursorCode(string sourceCode, string identity, ExchangeSchemaFlavor flavor)
        => TransferSourceScope.CursorCode(sourceCode, identity, sourceCode + ":" + (byte)flavor);

    /// <summary>
    /// CYRILIA_PROVIDER_MODE: Fake (the default) or Belritra, matched ignoring case.
    /// </summary>
    private static bool IsBelritraMode() => (Setting("CYRILIA_PROVIDER_MODE") ?? "Fake") switch
    {
        var mode when mode.Equals("Belritra", StringComparison.OrdinalIgnoreCase) => true,
        var mode when mode.Equals("Fake", StringComparison.OrdinalIgnoreCase) => false,
        _ => throw new InvalidOperationException("CYRILIA_PROVIDER_MODE must be Fake or Belritra.")
    };

    /// <summary>
    /// SqlClient unless CYRILIA_SQL_DRIVER says Odbc, matched ignoring case.
    /// </summary>
    private static (ISqlConnectionFactory Factory, ISqlCommandDialect Dialect) CreateSqlAccess(string connectionString, string driver)
        => driver.Equals("SqlClient", StringComparison.OrdinalIgnoreCase)
            ? (new SqlClientConnectionFactory(connectionString), new NamedSqlCommandDialect())
            : driver.Equals("Odbc", StringComparison.OrdinalIgnoreCase)
                ? (new OdbcConnectionFactory(connectionString), new PositionalOdbcCommandDialect())
                : throw new InvalidOperationException("CYRILIA_SQL_DRIVER must be set to SqlClient or Odbc.");

    private static string? Setting(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name)?.Trim();
        // Surrounding spaces are trimmed, and a blank or whitespace-only value counts as unset.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Read as the Desktop's settings page reads it: true, 1, yes or on in any case; blank gives
    /// the fallback.
    /// </summary>
    private static bool Flag(string name, bool fallback = false)
    {
        string? value = Setting(name);
        // For example, "Yes" gives true, while "enabled" or "2" gives false rather than the
        // fallback.
        return value is null ? fallback : value.ToLowerInvariant() is "true" or "1" or "yes" or "on";
    }
}
