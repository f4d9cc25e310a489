/*
 * Drives one application update through the check, download, verify and apply steps with
 * Velopack's UpdateManager, and lets each step go ahead only if a signed compatibility policy
 * allows it for the current Product DB schema. CheckAsync reads the schema, queries the feed,
 * loads the target policy, validates its identity against the release, and caches the result in
 * _pendingUpdate and _pendingPolicy. DownloadAsync and ApplyAndRestartAsync use that cached pair
 * and evaluate compatibility again each time, because the schema may have changed in between.
 * Every state change goes through Set, which replaces Current, logs changes of stage and raises
 * StateChanged. Recovery state is saved to disk with the phase reached after a verified download
 * and before apply.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Velopack;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

/// <summary>
/// Velopack-backed updater that separates application updates from product-database schema management.
/// </summary>
public sealed partial class VelopackApplicationUpdateService : IApplicationUpdateService
{
    /// <summary>
    /// Upper bound for each worker service stop and restart done around apply, including the
    /// restart after a failed apply.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(45);

    private readonly VelopackUpdateOptions _options;
    private readonly IProductSchemaStateProvider _schemaStateProvider;
    /// <summary>
    /// Not readonly because importing an offline bundle replaces it with the source that ForSource
    /// returns for the imported location.
    /// </summary>
    private IUpdateCompatibilityPolicySource _policySource;
    private readonly IProductDatabaseMigrationOrchestrator _migrationOrchestrator;
    private readonly IWorkerServiceController _workerServiceController;
    private readonly CyriliaProgramPaths _paths;
    private readonly OfflineUpdateBundleImporter _offlineImporter;
    private readonly UpdateRecoveryStateStore _recoveryStore;
    private readonly ILogger<VelopackApplicationUpdateService> _logger;
    /// <summary>
    /// Update feed location: it starts as the configured SourceUrl and is replaced by the path the
    /// offline importer returns. HasSource and GetOrCreateManager both need it to be non-blank.
    /// </summary>
    private string? _activeSource;
    /// <summary>
    /// Set once an offline bundle is imported. It lets HasSource succeed even when online updates
    /// are disabled, and it makes every snapshot report its mode as Offline.
    /// </summary>
    private bool _isOffline;

    /// <summary>
    /// Created lazily for _activeSource and then cached. It is cleared when the source changes so
    /// the next call builds a manager for the new feed.
    /// </summary>
    private UpdateManager? _manager;
    /// <summary>
    /// Update found by the last successful check. It is set together with _pendingPolicy and
    /// cleared with it in ClearPending, and download and apply go ahead only when both are present.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    private UpdateCompatibilityPolicy? _pendingPolicy;
    /// <summary>
    /// Local copy of the migration bundle, saved during download only when the target schema is
    /// newer than the current one. It is stored in each recovery state.
    /// </summary>
    private string? _persistentMigrationBundle;

    public VelopackApplicationUpdateService(
        VelopackUpdateOptions options,
        IProductSchemaStateProvider schemaStateProvider,
        IUpdateCompatibilityPolicySource policySource,
        IProductDatabaseMigrationOrchestrator migrationOrchestrator,
        IWorkerServiceController? workerServiceController = null,
        CyriliaProgramPaths? paths = null,
        ILogger<VelopackApplicationUpdateService>? logger = null)
    {
        _options = options;
        _schemaStateProvider = schemaStateProvider;
        _policySource = policySource;
        _migrationOrchestrator = migrationOrchestrator;
        // Optional dependencies fall back to concrete defaults, so callers only need to supply the
        // options, schema provider, policy source and orchestrator.
        _workerServiceController = workerServiceController ?? new WindowsWorkerServiceController("Cyrilia.WhatsApp.Worker");
        _paths = paths ?? CyriliaProgramPaths.Resolve();
        _offlineImporter = new OfflineUpdateBundleImporter(_paths);
        _recoveryStore = new UpdateRecoveryStateStore(_paths);
        _logger = logger ?? NullLogger<VelopackApplicationUpdateService>.Instance;
        _activeSource = options.SourceUrl;
        // Starts in Ready only when online updates are enabled and a source URL is set. Otherwise
        // it starts in NotConfigured, where an offline import can still supply a source.
        Current = !string.IsNullOrWhiteSpace(_activeSource) && options.Enabled
            ? Snapshot(ApplicationUpdateStage.Ready, "جاهز لفحص التحديثات.", canCheck: true)
            : Snapshot(ApplicationUpdateStage.NotConfigured, "التحديث عبر الإنترنت غير مهيأ أو معطل. يمكنك استيراد حزمة محلية موقعة.");
    }

    public ApplicationUpdateSnapshot Current { get; private set; }
    public event EventHandler<ApplicationUpdateSnapshot>? StateChanged;
    /// <summary>
    /// Requires both Enabled and CheckOnStartup. AutoDownload is not gated on Enabled here, but it
    /// only takes effect inside CheckAsync, which needs a source first.
    /// </summary>
    public bool CheckOnStartup => _options.Enabled && _options.CheckOnStartup;
    public bool AutoDownload => _options.AutoDownload;

    /// <summary>
    /// Imports a local bundle, points the updater at the imported location and runs a full check
    /// against it. Cancelling the import returns to Ready. Any other import failure is logged and
    /// becomes an Error snapshot.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> UseOfflineBundleAsync(string bundlePath, CancellationToken cancellationToken)
    {
        Set(Snapshot(ApplicationUpdateStage.ImportingOfflineBundle, "جارٍ استيراد حزمة التحديث المحلية وفحص بنيتها..."));
        try
        {
            var source = await _offlineImporter.ImportAsync(bundlePath, cancellationToken).ConfigureAwait(false);
            _activeSource = source;
            _isOffline = true;
            // The cached manager is bound to the previous source. GetOrCreateManager rebuilds it
            // from the new _activeSource during the check below.
            _manager = null;
            _policySource = _policySource.ForSource(source);
            // An update found on the previous source does not apply to the new one, so the pending
            // pair and migration bundle are dropped before the check.
            ClearPending();
            return await CheckAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Set(Snapshot(ApplicationUpdateStage.Ready, "تم إلغاء استيراد الحزمة المحلية.", canCheck: HasSource));
        }
        catch (Exception ex)
        {
            LogFailure(ex, "ImportOfflineBundle");
            return Set(ErrorSnapshot("تعذر استيراد حزمة التحديث المحلية", ex));
        }
    }

    /// <summary>
    /// Returns the resulting snapshot rather than throwing. Blocked, not-installed and no-update
    /// outcomes clear the pending pair, and only an Available or MigrationRequired outcome caches
    /// it.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> CheckAsync(CancellationToken cancellationToken)
    {
        if (!HasSource)
        {
            return Set(Snapshot(ApplicationUpdateStage.NotConfigured, "التحديث عبر الإنترنت غير مهيأ أو معطل. يمكنك استيراد حزمة محلية موقعة."));
        }

        Set(Snapshot(ApplicationUpdateStage.Checking, "جارٍ الاتصال بمصدر التحديث والتحقق من أحدث إصدار..."));
        try
        {
            var manager = GetOrCreateManager();
            // An app that Velopack did not install cannot apply updates, so the check stops here
            // and reports only the running version.
            if (!manager.IsInstalled)
            {
                ClearPending();
                return Set(Snapshot(ApplicationUpdateStage.NotInstalledByVelopack, "التحديث متاح فقط من نسخة Cyrilia المثبتة بواسطة Velopack.", manager.CurrentVersion?.ToString()));
            }

            // The schema is needed both for the NoUpdate snapshot and for the compatibility
            // decision further down.
            var schema = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            var update = await CheckWithRetryAsync(manager, cancellationToken).ConfigureAwait(false);
            // A null result means the feed has no newer release.
            if (update is null)
            {
                ClearPending();
                return Set(Snapshot(ApplicationUpdateStage.NoUpdate, "أنت تستخدم أحدث إصدار متاح في قناة التحديث الحالية.", manager.CurrentVersion?.ToString(), canCheck: true, currentProductSchema: schema.CurrentVersion));
            }

            var targetVersion = update.TargetFullRelease.Version.ToString();
            var policy = await _policySource.LoadTargetAsync(targetVersion, cancellationToken).ConfigureAwait(false);
            // Identity is validated before anything is cached. A mismatch throws
            // CryptographicException, which the catch below turns into an Error after clearing the
            // pending pair.
            ValidateReleaseIdentity(update, policy);

            var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
            // Only the two blocked dispositions stop the flow. Every other disposition,
            // ApplicationThenDatabaseMigration included, leaves the update cached and
            // downloadable.
            if (decision.Disposition is UpdateCompatibilityDisposition.BlockedCurrentSchemaTooOld or UpdateCompatibilityDisposition.BlockedCurrentSchemaTooNew)
            {
                ClearPending();
                return Set(CompatibilitySnapshot(decision, manager.CurrentVersion?.ToString(), targetVersion));
            }

            _pendingUpdate = update;
            _pendingPolicy = policy;
            // Picks the stage only: MigrationRequired when the database must migrate after the new
            // version starts, otherwise Available. Both stages set canDownload.
            var requiresMigration = decision.Disposition == UpdateCompatibilityDisposition.ApplicationThenDatabaseMigration;
            var available = Set(Snapshot(
                requiresMigration ? ApplicationUpdateStage.MigrationRequired : ApplicationUpdateStage.Available,
                requiresMigration
                    ? $"الإصدار {targetVersion} يحتاج Product DB schema {policy.TargetProductSchema}. ستُنزل الحزمة وتُفحص أولًا، ثم تُرحّل القاعدة بعد تشغيل الإصدار الجديد وقبل تسجيل الدخول."
                    : $"يتوفر إصدار جديد {targetVersion}. التوقيع ومسار التشغيل وتوافق Product DB صحيحة.",
                manager.CurrentVersion?.ToString(), targetVersion, canCheck: true, canDownload: true,
                currentProductSchema: schema.CurrentVersion, minProductSchema: policy.MinProductSchema,
                targetProductSchema: policy.TargetProductSchema, channel: policy.Channel, runtimeLane: policy.RuntimeLane));

            // The pending pair is already set at this point, so an automatic DownloadAsync skips
            // its own check and goes straight to downloading.
            return _options.AutoDownload ? await DownloadAsync(cancellationToken).ConfigureAwait(false) : available;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not logged as a failure, and the pending pair is left as it was.
            return Set(Snapshot(ApplicationUpdateStage.Ready, "تم إلغاء فحص التحديثات.", canCheck: HasSource));
        }
        catch (Exception ex)
        {
            LogFailure(ex, "CheckForUpdates");
            // Any other failure clears the pending pair so that a later download cannot use a
            // policy that failed validation.
            ClearPending();
            return Set(ErrorSnapshot("تم حظر فحص التحديث", ex));
        }
    }

    /// <summary>
    /// Checks first only when nothing is pending, and returns that result if it does not allow a
    /// download. Otherwise it continues into DownloadAsync, which fetches and stores the migration
    /// bundle when the target schema is newer. No migration runs in this method.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> PrepareDatabaseAsync(CancellationToken cancellationToken)
    {
        if (_pendingPolicy is null || _pendingUpdate is null)
        {
            var status = await CheckAsync(cancellationToken).ConfigureAwait(false);
            if (!status.CanDownload)
            {
                return status;
            }
        }
        return await DownloadAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ApplicationUpdateSnapshot> DownloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var manager = GetOrCreateManager();
            if (_pendingUpdate is null || _pendingPolicy is null)
            {
                var status = await CheckAsync(cancellationToken).ConfigureAwait(false);
                if (!status.CanDownload) return status;
            }

            var update = _pendingUpdate;
            var policy = _pendingPolicy;
            // If the check left the pair unset, the current snapshot is returned unchanged.
            if (update is null || policy is null) return Current;

            // The schema is read again because it may have changed since the check. A combination
            // that is now blocked clears the pending pair instead of downloading.
            var schema = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
            if (decision.Disposition is UpdateCompatibilityDisposition.BlockedCurrentSchemaTooOld or UpdateCompatibilityDisposition.BlockedCurrentSchemaTooNew)
            {
                ClearPending();
                return Set(CompatibilitySnapshot(decision, manager.CurrentVersion?.ToString(), policy.Version));
            }

            Set(Snapshot(ApplicationUpdateStage.Downloading, $"جارٍ تنزيل الإصدار {policy.Version}...", manager.CurrentVersion?.ToString(), policy.Version, currentProductSchema: schema.CurrentVersion, minProductSchema: policy.MinProductSchema, targetProductSchema: policy.TargetProductSchema, channel: policy.Channel, runtimeLane: policy.RuntimeLane));
            // Each progress callback copies Current with the new percentage and message. Set
            // raises StateChanged every time but logs nothing, because the stage stays
            // Downloading.
            await manager.DownloadUpdatesAsync(update, progress =>
                Set(Current with { DownloadProgress = progress, Message = $"جارٍ تنزيل الإصدار {policy.Version}: {progress}%" }),
                cancellationToken).ConfigureAwait(false);

            Set(Current with { Stage = ApplicationUpdateStage.Verifying, Message = "اكتمل التنزيل. جارٍ التحقق من SHA-256 وهوية الحزمة...", DownloadProgress = 100 });
            // The package on disk is hashed independently and compared with the signed hash. A
            // mismatch throws before any recovery state is saved, so the method ends in Error.
            await VerifyDownloadedPackageAsync(policy, cancellationToken).ConfigureAwait(false);
            // Reset so that a bundle from an earlier download is not carried over. For example,
            // current schema 3 with target 5 fetches a bundle, while 5 with target 5 leaves this
            // null.
            _persistentMigrationBundle = null;
            if (schema.CurrentVersion < policy.TargetProductSchema)
            {
                _persistentMigrationBundle = await PersistMigrationBundleAsync(policy, cancellationToken).ConfigureAwait(false);
            }

            // Records the Downloaded phase. The worker-restart flag is false because no service
            // has been stopped yet.
            _recoveryStore.Save(new UpdateRecoveryState(
                policy.Version,
                _activeSource!,
                schema.CurrentVersion,
                policy.TargetProductSchema,
                _persistentMigrationBundle,
                false,
                UpdateRecoveryPhase.Downloaded,
                DateTimeOffset.UtcNow));

            return Set(Snapshot(
                ApplicationUpdateStage.ReadyToApply,
                schema.CurrentVersion < policy.TargetProductSchema
                    ? $"تم التحقق من الإصدار {policy.Version} وحزمة الترحيل. سيُطبّق البرنامج أولًا ثم تُرحّل Product DB قبل تسجيل الدخول."
                    : $"تم تنزيل الإصدار {policy.Version} والتحقق من توقيعه وSHA-256. أصبح جاهزًا للتطبيق.",
                manager.CurrentVersion?.ToString(), policy.Version, canApply: true, currentProductSchema: schema.CurrentVersion, minProductSchema: policy.MinProductSchema, targetProductSchema: policy.TargetProductSchema, downloadProgress: 100, channel: policy.Channel, runtimeLane: policy.RuntimeLane));
        }
        catch (OperationCanceledException)
        {
            // The pending pair survives cancellation, so download stays possible while an update
            // is still cached.
            return Set(Snapshot(ApplicationUpdateStage.Available, "تم إلغاء تنزيل التحديث. يمكن إعادة المحاولة دون تطبيق أي تغيير.", availableVersion: _pendingPolicy?.Version, canCheck: true, canDownload: _pendingUpdate is not null));
        }
        catch (Exception ex)
        {
            LogFailure(ex, "DownloadAndVerify");
            return Set(ErrorSnapshot("تعذر تنزيل التحديث أو التحقق منه", ex));
        }
    }

    /// <summary>
    /// Unlike the other public methods, this one throws for a missing package and for failures
    /// during apply instead of returning an Error snapshot. The only snapshot it returns is for a
    /// blocked combination.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> ApplyAndRestartAsync(CancellationToken cancellationToken)
    {
        var manager = GetOrCreateManager();
        var policy = _pendingPolicy;
        if (_pendingUpdate is null || policy is null)
        {
            throw new InvalidOperationException("لا توجد حزمة Cyrilia محققة وجاهزة للتطبيق.");
        }

        var pending = manager.UpdatePendingRestart;
        // Velopack's locally staged package must be the same version the policy verified, compared
        // without regard to case. Otherwise apply is refused.
        if (pending is null || !string.Equals(pending.Version.ToString(), policy.Version, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("الحزمة المحققة لم تعد موجودة في مخزن Velopack المحلي.");
        }

        var schema = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
        // Compatibility is checked a final time just before the application files are replaced.
        if (decision.Disposition is UpdateCompatibilityDisposition.BlockedCurrentSchemaTooOld or UpdateCompatibilityDisposition.BlockedCurrentSchemaTooNew)
        {
            ClearPending();
            return Set(CompatibilitySnapshot(decision, manager.CurrentVersion?.ToString(), policy.Version));
        }

        // The worker is stopped only if it is Running or StartPending. The flag is remembered so
        // the worker is restarted if apply fails, and it is stored in the recovery state.
        var restartWorker = await _workerServiceController.ReadAsync(cancellationToken).ConfigureAwait(false)
            is WorkerServiceState.Running or WorkerServiceState.StartPending;
        if (restartWorker)
        {
            await _workerServiceController.StopAsync(ServiceTimeout, cancellationToken).ConfigureAwait(false);
        }

        var recovery = new UpdateRecoveryState(policy.Version, _activeSource!, schema.CurrentVersion, policy.TargetProductSchema, _persistentMigrationBundle, restartWorker, UpdateRecoveryPhase.ApplyRequested, DateTimeOffset.UtcNow);
        // Saved before the apply call so the ApplyRequested phase, schema versions and worker flag
        // are already on disk when Velopack takes over the restart.
        _recoveryStore.Save(recovery);
        _logger.LogInformation(
            UpdateLogEvents.ApplyRequested,
            "Verified application update apply was requested. TargetVersion={TargetVersion} CurrentSchema={CurrentSchema} TargetSchema={TargetSchema} RestartWorker={RestartWorker}",
            policy.Version,
            schema.CurrentVersion,
            policy.TargetProductSchema,
            restartWorker);

        try
        {
            manager.ApplyUpdatesAndRestart(pending);
            // Reached only if ApplyUpdatesAndRestart returns without ending the process.
            return Current;
        }
        catch (Exception ex)
        {
            LogFailure(ex, "ApplyAndRestart");
            if (restartWorker)
            {
                // Uses CancellationToken.None so a cancelled caller token cannot prevent
                // restarting a worker this method stopped.
                await _workerServiceController.StartAsync(ServiceTimeout, CancellationToken.None).ConfigureAwait(false);
            }

            // Moves the saved phase back to Downloaded and records the error, then rethrows so the
            // caller sees the failure.
            _recoveryStore.Save(recovery with
            {
                Phase = UpdateRecoveryPhase.Downloaded,
                UpdatedUtc = DateTimeOffset.UtcNow,
                LastError = ex.Message,
            });
            throw;
        }
    }

    /// <summary>
    /// Each mismatch throws CryptographicException. Version, package id and file name must match
    /// the feed's full release, and the runtime lane must always match this installation. The
    /// package id and channel are checked against the installation only when Velopack installed it.
    /// </summary>
    private void ValidateReleaseIdentity(UpdateInfo update, UpdateCompatibilityPolicy policy)
    {
        policy.ValidateTargetEnvelope();
        var target = update.TargetFullRelease;
        if (!string.Equals(policy.Version, target.Version.ToString(), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(policy.PackageId, target.PackageId, StringComparison.Ordinal) ||
            !string.Equals(policy.PackageFile, target.FileName, StringComparison.Ordinal))
        {
            throw new CryptographicException("Signed policy identity does not match the Velopack release.");
        }
        if (!string.Equals(policy.RuntimeLane, _paths.RuntimeLane, StringComparison.Ordinal))
        {
            throw new CryptographicException("Update runtime lane does not match this installation.");
        }
        // The installation's package id is enforced only when it is known (non-blank).
        if (_paths.IsVelopackInstalled && !string.IsNullOrWhiteSpace(_paths.PackageId) &&
            !string.Equals(policy.PackageId, _paths.PackageId, StringComparison.Ordinal))
        {
            throw new CryptographicException("Update package identity does not match this installation.");
        }
        if (_paths.IsVelopackInstalled && !string.Equals(policy.Channel, _paths.Channel, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Update channel does not match this installation.");
        }
        // The feed hash is compared only when the feed supplies one. The downloaded file is still
        // hashed against the policy after download.
        if (!string.IsNullOrWhiteSpace(target.SHA256) && !string.Equals(policy.PackageSha256, target.SHA256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Signed policy SHA-256 does not match the Velopack feed.");
        }
    }

    private async Task VerifyDownloadedPackageAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken)
    {
        // The full package is expected under PackagesDirectory with the exact file name from the
        // signed policy.
        var path = Path.Combine(_paths.PackagesDirectory, policy.PackageFile);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Velopack did not produce the signed target full package.", path);
        }
        var actual = await Sha256FileAsync(path, cancellationToken).ConfigureAwait(false);
        if (!actual.Equals(policy.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Downloaded package SHA-256 does not match the signed update policy.");
        }
    }

    private async Task<string?> PersistMigrationBundleAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken)
    {
        var source = await _policySource.DownloadMigrationBundleAsync(policy, cancellationToken).ConfigureAwait(false);
        var target = Path.Combine(_paths.UpdateStateDirectory, "Migrations", policy.Version);
        Directory.CreateDirectory(target);
        var destination = Path.Combine(target, Path.GetFileName(source));
        File.Copy(source, destination, overwrite: true);
        return destination;
    }

    /// <summary>
    /// Streams the file in 81920-byte chunks and returns the hash as 64 lowercase hex characters.
    /// Callers compare the result ignoring case.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();

        var buffer = new byte[81920];
        int read;

        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(
                buffer,
                0,
                read,
                null,
                0);
        }

        // The empty final block completes the hash. sha.Hash is available only after this call.
        sha.TransformFinalBlock(
            Array.Empty<byte>(),
            0,
            0);

        return string.Concat(
            (sha.Hash ?? Array.Empty<byte>()).Select(x => x.ToString("x2")));
    }

    /// <summary>
    /// Chooses MigrationRequired with download still allowed for a migrating disposition, and
    /// Blocked for everything else. The blocked dispositions get a schema-specific message, and any
    /// unlisted disposition uses the decision's own message.
    /// </summary>
    private ApplicationUpdateSnapshot CompatibilitySnapshot(UpdateCompatibilityDecision decision, string? currentVersion, string? targetVersion)
    {
        var requiresMigration = decision.Disposition == UpdateCompatibilityDisposition.ApplicationThenDatabaseMigration;
        var message = decision.Disposition switch
        {
            UpdateCompatibilityDisposition.ApplicationThenDatabaseMigration => $"يتطلب الإصدار {targetVersion} ترقية Product DB من schema {decision.CurrentProductSchema} إلى {decision.TargetProductSchema}. ستُجهز الحزمة أولًا دون تغيير القاعدة الحالية.",
            UpdateCompatibilityDisposition.BlockedCurrentSchemaTooOld => $"تم حظر الإصدار {targetVersion}: Product DB schema {decision.CurrentProductSchema} أقدم من الحد الأدنى {decision.MinProductSchema}.",
            UpdateCompatibilityDisposition.BlockedCurrentSchemaTooNew => $"تم حظر الإصدار {targetVersion}: Product DB schema {decision.CurrentProductSchema} أحدث من schema المستهدف {decision.TargetProductSchema}.",
            _ => decision.Message,
        };
        return Snapshot(
            requiresMigration ? ApplicationUpdateStage.MigrationRequired : ApplicationUpdateStage.Blocked,
            message, currentVersion, targetVersion, canCheck: true,
            canDownload: requiresMigration, currentProductSchema: decision.CurrentProductSchema,
            minProductSchema: decision.MinProductSchema, targetProductSchema: decision.TargetProductSchema);
    }

    /// <summary>
    /// Maps known failure types to fixed reasons, checked in order. The last two types are matched
    /// by type name only, and anything else shows the exception message after the prefix.
    /// </summary>
    private ApplicationUpdateSnapshot ErrorSnapshot(string prefix, Exception ex)
    {
        var reason = ex is CryptographicException ? "فشل التحقق من التوقيع أو سلامة الحزمة."
            : ex is HttpRequestException ? "تعذر الاتصال بمصدر التحديث الموثوق."
            : ex is UnauthorizedAccessException ? "لا توجد صلاحية كافية لمسار التحديث الدائم."
            : ex.GetType().Name == "AcquireLockFailedException" ? "توجد عملية تحديث أخرى قيد التنفيذ."
            : ex.GetType().Name == "ChecksumFailedException" ? "فشل التحقق من checksum الخاص بحزمة Velopack."
            : ex.Message;
        return Snapshot(ApplicationUpdateStage.Error, $"{prefix}: {reason}", canCheck: HasSource);
    }

    /// <summary>
    /// The migration bundle is cleared too, because it belongs to the pending update.
    /// </summary>
    private void ClearPending() { _pendingUpdate = null; _pendingPolicy = null; _persistentMigrationBundle = null; }
    /// <summary>
    /// An imported offline bundle counts as a source even when online updates are disabled.
    /// </summary>
    private bool HasSource => (_isOffline || _options.Enabled) && !string.IsNullOrWhiteSpace(_activeSource);
    /// <summary>
    /// Throws when no source is set. The manager is created once per source and reused until
    /// UseOfflineBundleAsync resets it.
    /// </summary>
    private UpdateManager GetOrCreateManager() => _manager ??= new(_activeSource ?? throw new InvalidOperationException("Update source is not configured."), new UpdateOptions { MaximumDeltasBeforeFallback = -1 });

    /// <summary>
    /// Every call raises StateChanged, progress updates included, but logging happens only when the
    /// stage changes. Error and Blocked are logged as warnings and all other stages as information.
    /// </summary>
    private ApplicationUpdateSnapshot Set(ApplicationUpdateSnapshot snapshot)
    {
        var previous = Current.Stage;
        Current = snapshot;
        if (previous != snapshot.Stage)
        {
            if (snapshot.Stage is ApplicationUpdateStage.Error or ApplicationUpdateStage.Blocked)
            {
                _logger.LogWarning(UpdateLogEvents.StageChanged, "Application update stage changed. PreviousStage={PreviousStage} Stage={Stage} CurrentVersion={CurrentVersion} AvailableVersion={AvailableVersion} CurrentSchema={CurrentSchema} TargetSchema={TargetSchema}", previous, snapshot.Stage, snapshot.CurrentVersion, snapshot.AvailableVersion, snapshot.CurrentProductSchema, snapshot.TargetProductSchema);
            }
            else
            {
                _logger.LogInformation(UpdateLogEvents.StageChanged, "Application update stage changed. PreviousStage={PreviousStage} Stage={Stage} CurrentVersion={CurrentVersion} AvailableVersion={AvailableVersion} CurrentSchema={CurrentSchema} TargetSchema={TargetSchema}", previous, snapshot.Stage, snapshot.CurrentVersion, snapshot.AvailableVersion, snapshot.CurrentProductSchema, snapshot.TargetProductSchema);
            }
        }
        StateChanged?.Invoke(this, snapshot);
        return snapshot;
    }

    private void LogFailure(Exception exception, string operation)
    {
        _logger.LogError(
            UpdateLogEvents.OperationFailed,
            exception,
            "Application update operation failed. UpdateOperation={UpdateOperation} FailureType={FailureType}",
            operation,
            exception.GetType().Name);
    }

    /// <summary>
    /// Fills in the source mode from _isOffline. Channel and runtime lane default to the
    /// installation's values when the caller does not pass the policy's values.
    /// </summary>
    private ApplicationUpdateSnapshot Snapshot(ApplicationUpdateStage stage, string message, string? currentVersion = null, string? availableVersion = null, bool canCheck = false, bool canDownload = false, bool canApply = false, int? currentProductSchema = null, int? minProductSchema = null, int? targetProductSchema = null, int downloadProgress = 0, string? channel = null, string? runtimeLane = null) =>
        new(stage, currentVersion, availableVersion, message, canCheck, canDownload, canApply, currentProductSchema, minProductSchema, targetProductSchema, downloadProgress, _isOffline ? "Offline" : "Online", channel ?? _paths.Channel, runtimeLane ?? _paths.RuntimeLane);
}
