/*
 * Runs the application update lifecycle on Velopack, from checking a source through download and
 * verification to applying the update and restarting. The source is either the configured online
 * URL or the feed directory of an imported offline bundle. Each target release must match a signed
 * compatibility policy and the current product schema. CheckAsync stores a pending update and
 * policy, DownloadAsync hashes the full package, persists any migration bundle and records
 * recovery state, and ApplyAndRestartAsync stops the worker service and hands the package to
 * Velopack. Every state change goes through Set, which replaces Current, logs stage changes and
 * raises StateChanged.
 */
using Microsoft.Extensions.Logging;

using Velopack;

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

using Cyrilia.WhatsApp.Application.Updates;

using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

/// <summary>
/// The manager, source and pending fields are mutable instance state with no locking, so
/// overlapping calls on one instance share and overwrite the same pending update.
/// </summary>
public sealed class VelopackApplicationUpdateService : IApplicationUpdateService
{
    private readonly VelopackUpdateOptions _options;
    private readonly IProductSchemaStateProvider _schemaStateProvider;
    /// <summary>
    /// The same 45-second limit bounds both stopping the worker before apply and starting it again
    /// after a failed apply.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Not readonly because importing an offline bundle rebinds it to the imported feed directory
    /// through ForSource.
    /// </summary>
    private IUpdateCompatibilityPolicySource _policySource;
    private readonly IProductDatabaseMigrationOrchestrator _migrationOrchestrator;
    private readonly IWorkerServiceController _workerServiceController;
    private readonly CyriliaProgramPaths _paths;
    private readonly OfflineUpdateBundleImporter _offlineImporter;
    private readonly UpdateRecoveryStateStore _recoveryStore;
    private readonly ILogger<VelopackApplicationUpdateService> _logger;
    /// <summary>
    /// Starts as the configured URL and is replaced by the imported feed directory. It is the
    /// address the manager is built on and is written into every recovery record.
    /// </summary>
    private string? _activeSource;
    /// <summary>
    /// Once set, HasSource no longer needs the Enabled option, and every snapshot reports its
    /// source as Offline.
    /// </summary>
    private bool _isOffline;
    /// <summary>
    /// Built lazily by GetOrCreateManager. It is reset to null whenever the source changes so the
    /// next call binds to the new source.
    /// </summary>
    private UpdateManager? _manager;
    /// <summary>
    /// Set by CheckAsync together with _pendingPolicy, and read by DownloadAsync and
    /// ApplyAndRestartAsync. ClearPending always nulls both fields together.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    private UpdateCompatibilityPolicy? _pendingPolicy;
    /// <summary>
    /// The path of the migration bundle copied into the update state directory. It stays null when
    /// the target schema is not newer than the current one.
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
        _workerServiceController = workerServiceController ?? new WindowsWorkerServiceController("Cyrilia.WhatsApp.Worker");
        // _paths must be assigned before Current below, because Snapshot reads the channel and
        // runtime lane from it.
        _paths = paths ?? CyriliaProgramPaths.Resolve();
        _offlineImporter = new OfflineUpdateBundleImporter(_paths);
        _recoveryStore = new UpdateRecoveryStateStore(_paths);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<VelopackApplicationUpdateService>.Instance;
        _activeSource = options.SourceUrl;
        // Assigned directly rather than through Set, so construction neither logs nor raises
        // StateChanged. The service starts Idle only when the URL is non-blank and updates are
        // enabled, and otherwise starts Disabled.
        Current = !string.IsNullOrWhiteSpace(_activeSource) && options.Enabled
            ? Snapshot(ApplicationUpdateStage.Idle, "جاهز لفحص التحديثات.", canCheck: true)
            : Snapshot(ApplicationUpdateStage.Disabled, "التحديث عبر الإنترنت غير مهيأ أو معطل. يمكنك استيراد حزمة محلية موقعة.");
    }

    public ApplicationUpdateSnapshot Current { get; private set; }
    public event EventHandler<ApplicationUpdateSnapshot>? StateChanged;
    /// <summary>
    /// Requires Enabled as well. AutoDownload does not, but it only takes effect inside CheckAsync
    /// after the source has been accepted.
    /// </summary>
    public bool CheckOnStartup => _options.Enabled && _options.CheckOnStartup;
    public bool AutoDownload => _options.AutoDownload;

    /// <summary>
    /// The source fields change only after the import succeeds, so a failed or cancelled import
    /// leaves the previous source and manager in place.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> UseOfflineBundleAsync(string bundlePath, CancellationToken cancellationToken)
    {
        Set(Snapshot(ApplicationUpdateStage.ImportingOfflineBundle, "جارٍ استيراد حزمة التحديث المحلية وفحص بنيتها..."));
        try
        {
            var feedDirectory = await _offlineImporter.ImportAsync(bundlePath, cancellationToken).ConfigureAwait(false);
            _activeSource = feedDirectory;
            _isOffline = true;
            // Dropping the cached manager here makes the CheckAsync below build a new one against
            // the imported feed directory instead of the old URL.
            _manager = null;
            _policySource = _policySource.ForSource(feedDirectory);
            ClearPending();
            return await CheckAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return Set(Snapshot(ApplicationUpdateStage.Idle, "تم إلغاء استيراد الحزمة المحلية.", canCheck: HasSource)); }
        catch (Exception exception) { LogFailure(exception, "ImportOfflineBundle"); return Set(ErrorSnapshot("تعذر استيراد حزمة التحديث المحلية", exception)); }
    }

    public async Task<ApplicationUpdateSnapshot> CheckAsync(CancellationToken cancellationToken)
    {
        // A missing source yields a Disabled snapshot instead of throwing, so callers can call
        // this method at any time.
        if (!HasSource)
        {
            return Set(Snapshot(ApplicationUpdateStage.Disabled, "التحديث عبر الإنترنت غير مهيأ أو معطل. يمكنك استيراد حزمة محلية موقعة."));
        }

        Set(Snapshot(ApplicationUpdateStage.Checking, "جارٍ الاتصال بمصدر التحديث والتحقق من أحدث إصدار..."));
        try
        {
            var manager = GetOrCreateManager();
            // Without a Velopack installation no update is looked up, and any pending update is
            // dropped.
            if (!manager.IsInstalled)
            {
                ClearPending();
                return Set(Snapshot(ApplicationUpdateStage.NotInstalled, "التحديث متاح فقط من نسخة Cyrilia المثبتة بواسطة Velopack.", manager.CurrentVersion?.ToString()));
            }

            var schema = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            // Transient network, IO and timeout failures are retried inside this call. Any other
            // failure ends in the catch below and clears the pending state.
            var update = await CheckWithRetryAsync(manager, cancellationToken).ConfigureAwait(false);
            if (update is null)
            {
                ClearPending();
                return Set(Snapshot(ApplicationUpdateStage.UpToDate, "أنت تستخدم أحدث إصدار متاح في قناة التحديث الحالية.", manager.CurrentVersion?.ToString(), canCheck: true, currentProductSchema: schema.CurrentVersion));
            }

            var targetVersion = update.TargetFullRelease.Version.ToString();
            var policy = await _policySource.LoadTargetAsync(targetVersion, cancellationToken).ConfigureAwait(false);
            // An identity mismatch throws CryptographicException. The catch below turns it into an
            // Error snapshot and clears the pending state, so the update never becomes pending.
            ValidateReleaseIdentity(update, policy);
            var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
            // Only the two blocked dispositions stop here. A required migration and any other
            // disposition fall through and are stored as pending.
            if (decision.Disposition is UpdateCompatibilityDisposition.BlockedUnsafeDowngrade or UpdateCompatibilityDisposition.BlockedSchemaTooOld)
            {
                ClearPending();
                return Set(CompatibilitySnapshot(decision, manager.CurrentVersion?.ToString(), targetVersion));
            }

            // These fields are set before any download, so a later DownloadAsync or
            // PrepareDatabaseAsync can skip its own check.
            _pendingUpdate = update;
            _pendingPolicy = policy;
            var requiresMigration = decision.Disposition == UpdateCompatibilityDisposition.DatabaseMigrationRequired;
            var available = Set(Snapshot(
                requiresMigration ? ApplicationUpdateStage.DatabaseMigrationRequired : ApplicationUpdateStage.Available,
                requiresMigration
                    ? $"الإصدار {targetVersion} يحتاج Product DB schema {policy.TargetProductSchema}. ستُنزل الحزمة وتُفحص أولًا، ثم تُرحّل القاعدة بعد تشغيل الإصدار الجديد وقبل تسجيل الدخول."
                    : $"يتوفر إصدار جديد {targetVersion}. التوقيع ومسار التشغيل وتوافق Product DB صحيحة.",
                manager.CurrentVersion?.ToString(),
                targetVersion,
                canCheck: true,
                canDownload: true,
                canApply: false,
                currentProductSchema: schema.CurrentVersion,
                minProductSchema: policy.MinProductSchema,
                targetProductSchema: policy.TargetProductSchema,
                channel: policy.Channel,
                runtimeLane: policy.RuntimeLane));
            // With AutoDownload, the result of DownloadAsync (normally ReadyToRestart) is returned
            // in place of the Available snapshot just published.
            return _options.AutoDownload ? await DownloadAsync(cancellationToken).ConfigureAwait(false) : available;
        }
        catch (OperationCanceledException) { return Set(Snapshot(ApplicationUpdateStage.Idle, "تم إلغاء فحص التحديثات.", canCheck: HasSource)); }
        catch (Exception exception) { LogFailure(exception, "CheckForUpdates"); ClearPending(); return Set(ErrorSnapshot("تم حظر فحص التحديث", exception)); }
    }

    /// <summary>
    /// No database change happens here. The method makes sure a check has stored a pending update,
    /// then downloads, and DownloadAsync persists the migration bundle when the target schema is
    /// newer.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> PrepareDatabaseAsync(CancellationToken cancellationToken)
    {
        if (_pendingPolicy is null || _pendingUpdate is null)
        {
            var checkResult = await CheckAsync(cancellationToken).ConfigureAwait(false);
            if (!checkResult.CanDownload)
            {
                return checkResult;
            }
        }

        return await DownloadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The manager is built first, so a missing source throws InvalidOperationException inside the
    /// try and becomes an Error snapshot.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> DownloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var manager = GetOrCreateManager();
            if (_pendingUpdate is null || _pendingPolicy is null)
            {
                var result = await CheckAsync(cancellationToken).ConfigureAwait(false);
                if (!result.CanDownload) return result;
            }
            var update = _pendingUpdate;
            var policy = _pendingPolicy;
            // When AutoDownload is on, the check above has already downloaded. Its ReadyToRestart
            // snapshot has CanDownload false, so it was returned above and never reaches this
            // point.
            if (update is null || policy is null) return Current;

            // The schema is read and evaluated again instead of reusing the check's result, so a
            // schema change since the check still blocks the download.
            var schema = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
            var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
            if (decision.Disposition is UpdateCompatibilityDisposition.BlockedUnsafeDowngrade or UpdateCompatibilityDisposition.BlockedSchemaTooOld)
            {
                ClearPending();
                return Set(CompatibilitySnapshot(decision, manager.CurrentVersion?.ToString(), policy.Version));
            }

            Set(Snapshot(ApplicationUpdateStage.Downloading, $"جارٍ تنزيل الإصدار {policy.Version}...", manager.CurrentVersion?.ToString(), policy.Version, currentProductSchema: schema.CurrentVersion, minProductSchema: policy.MinProductSchema, targetProductSchema: policy.TargetProductSchema, channel: policy.Channel, runtimeLane: policy.RuntimeLane));
            // Each progress report copies Current with the new percentage. The stage stays
            // Downloading, so StateChanged fires for each report while the stage-change log does
            // not.
            await manager.DownloadUpdatesAsync(update, progress => Set(Current with { DownloadProgress = progress, Message = $"جارٍ تنزيل الإصدار {policy.Version}: {progress}%" }), cancellationToken).ConfigureAwait(false);
            Set(Current with { Stage = ApplicationUpdateStage.VerifyingPackage, Message = "اكتمل التنزيل. جارٍ التحقق من SHA-256 وهوية الحزمة...", DownloadProgress = 100 });
            // A missing package or a hash mismatch throws before any recovery state is saved, so a
            // bad download is never recorded as Downloaded.
            await VerifyDownloadedPackageAsync(policy, cancellationToken).ConfigureAwait(false);
            // The path is reset first so a bundle from an earlier download is not carried over.
            // For example, schema 3 with target 5 persists a bundle, while schema 5 with target 5
            // leaves it null.
            _persistentMigrationBundle = null;
            if (schema.CurrentVersion < policy.TargetProductSchema)
            {
                var migrationBundle = await PersistMigrationBundleAsync(policy, cancellationToken).ConfigureAwait(false);
                _persistentMigrationBundle = migrationBundle;
            }
            // Records the Downloaded phase with the restart-worker flag false. Apply later
            // overwrites this record with its own phase and worker decision.
            _recoveryStore.Save(new UpdateRecoveryState(
                policy.Version,
                _activeSource,
                schema.CurrentVersion,
                policy.TargetProductSchema,
                _persistentMigrationBundle,
                false,
                UpdateRecoveryPhase.Downloaded,
                DateTimeOffset.UtcNow));
            return Set(Snapshot(
                ApplicationUpdateStage.ReadyToRestart,
                schema.CurrentVersion < policy.TargetProductSchema
                    ? $"تم التحقق من الإصدار {policy.Version} وحزمة الترحيل. سيُطبّق البرنامج أولًا ثم تُرحّل Product DB قبل تسجيل الدخول."
                    : $"تم تنزيل الإصدار {policy.Version} والتحقق من توقيعه وSHA-256. أصبح جاهزًا للتطبيق.",
                manager.CurrentVersion?.ToString(),
                policy.Version,
                canApply: true,
                currentProductSchema: schema.CurrentVersion,
                minProductSchema: policy.MinProductSchema,
                targetProductSchema: policy.TargetProductSchema,
                downloadProgress: 100,
                channel: policy.Channel,
                runtimeLane: policy.RuntimeLane));
        }
        catch (OperationCanceledException) { return Set(Snapshot(ApplicationUpdateStage.Available, "تم إلغاء تنزيل التحديث. يمكن إعادة المحاولة دون تطبيق أي تغيير.", availableVersion: _pendingPolicy?.Version, canCheck: true, canDownload: _pendingUpdate is not null)); }
        catch (Exception exception) { LogFailure(exception, "DownloadAndVerify"); return Set(ErrorSnapshot("تعذر تنزيل التحديث أو التحقق منه", exception)); }
    }

    /// <summary>
    /// Unlike the other public methods, this one throws for a missing or vanished package instead
    /// of returning a snapshot.
    /// </summary>
    public async Task<ApplicationUpdateSnapshot> ApplyAndRestartAsync(CancellationToken cancellationToken)
    {
        var manager = GetOrCreateManager();
        var policy = _pendingPolicy;
        if (_pendingUpdate is null || policy is null)
        {
            // Throws instead of returning a snapshot; callers must only offer apply after a
            // ReadyToRestart state.
            throw new InvalidOperationException("لا توجد حزمة Cyrilia محققة وجاهزة للتطبيق.");
        }
        var pending = manager.UpdatePendingRestart;
        // The package Velopack holds for restart must be the same version the policy verified
        // (compared case-insensitively), otherwise applying it is refused.
        if (pending is null || !string.Equals(pending.Version.ToString(), policy.Version, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("الحزمة المحققة لم تعد موجودة في مخزن Velopack المحلي.");
        }

        var schema = await _schemaStateProvider.ReadAsync(cancellationToken).ConfigureAwait(false);
        // This is a third compatibility check. It runs before the worker is touched, so a block
        // here leaves the service running.
        var decision = UpdateCompatibilityEvaluator.Evaluate(schema, policy);
        if (decision.Disposition is UpdateCompatibilityDisposition.BlockedUnsafeDowngrade or UpdateCompatibilityDisposition.BlockedSchemaTooOld)
        {
            ClearPending();
            return Set(CompatibilitySnapshot(decision, manager.CurrentVersion?.ToString(), policy.Version));
        }

        var workerState = await _workerServiceController.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Only a Running or StartPending worker is stopped, and the same flag decides whether it
        // is started again on failure and is stored in the recovery record.
        var restartWorker = workerState is WorkerServiceState.Running or WorkerServiceState.StartPending;
        if (restartWorker)
        {
            await _workerServiceController.StopAsync(ServiceTimeout, cancellationToken).ConfigureAwait(false);
        }
        var recovery = new UpdateRecoveryState(
            policy.Version,
            _activeSource,
            schema.CurrentVersion,
            policy.TargetProductSchema,
            _persistentMigrationBundle,
            restartWorker,
            UpdateRecoveryPhase.ApplyRequested,
            DateTimeOffset.UtcNow);
        // Saved before the apply call so the ApplyRequested record exists even if the process does
        // not return from that call.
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
            manager.ApplyUpdatesAndRestart(pending, null);
            // Reached only if the apply call returns without throwing.
            return Current;
        }
        catch (Exception exception)
        {
            LogFailure(exception, "ApplyAndRestart");
            if (restartWorker)
            {
                // CancellationToken.None keeps a cancelled caller token from preventing the worker
                // from being restored.
                await _workerServiceController.StartAsync(ServiceTimeout, CancellationToken.None).ConfigureAwait(false);
            }
            // Rolls the recovery record back to Downloaded with the failure message before
            // rethrowing, so the verified download can be applied again.
            _recoveryStore.Save(recovery with { Phase = UpdateRecoveryPhase.Downloaded, UpdatedUtc = DateTimeOffset.UtcNow, LastError = exception.Message });
            throw;
        }
    }

    /// <summary>
    /// Makes RetryCount attempts in total. CheckForUpdatesAsync takes no token, so each attempt
    /// races it against an infinite delay on a linked token that expires after CheckTimeoutSeconds.
    /// The abandoned check task is not awaited.
    /// </summary>
    private async Task<UpdateInfo?> CheckWithRetryAsync(UpdateManager manager, CancellationToken cancellationToken)
    {
        Exception? last = null;
        // With a RetryCount of zero or less the loop never runs, last stays null, and
        // InvalidOperationException is thrown.
        for (var attempt = 1; attempt <= _options.RetryCount; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(_options.CheckTimeoutSeconds));
                var check = manager.CheckForUpdatesAsync();
                var delay = Task.Delay(Timeout.Infinite, timeout.Token);
                var completed = await Task.WhenAny(check, delay).ConfigureAwait(false);
                // Cancellation by the caller also completes the delay first, so it surfaces here
                // as TimeoutException. On a non-final attempt it is then retried, and the
                // ThrowIfCancellationRequested above turns it into OperationCanceledException on
                // the next pass.
                if (completed != check) throw new TimeoutException("Update source did not respond within the configured timeout.");
                return await check.ConfigureAwait(false);
            }
            catch (Exception exception) when (attempt < _options.RetryCount && exception is HttpRequestException or IOException or TimeoutException)
            {
                last = exception;
                _logger.LogWarning(
                    UpdateLogEvents.OperationFailed,
                    "Update check attempt failed and will be retried. Attempt={Attempt} MaxAttempts={MaxAttempts} FailureType={FailureType}",
                    attempt,
                    _options.RetryCount,
                    exception.GetType().Name);
                Set(Current with { Message = $"تعذر الاتصال بمصدر التحديث. إعادة المحاولة {attempt + 1}/{_options.RetryCount}..." });
                // The back-off grows linearly: 1 second after the first failure, 2 seconds after
                // the second, and so on.
                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
        throw last ?? new InvalidOperationException("Update check failed without a diagnostic error.");
    }

    /// <summary>
    /// Every mismatch throws CryptographicException, which ErrorSnapshot reports as a signature or
    /// integrity failure.
    /// </summary>
    private void ValidateReleaseIdentity(UpdateInfo update, UpdateCompatibilityPolicy policy)
    {
        policy.ValidateTargetEnvelope();
        var release = update.TargetFullRelease;
        // The version is compared case-insensitively, while the package id and file name must
        // match exactly.
        if (!string.Equals(policy.Version, release.Version.ToString(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(policy.PackageId, release.PackageId, StringComparison.Ordinal)
            || !string.Equals(policy.PackageFile, release.FileName, StringComparison.Ordinal))
        {
            throw new CryptographicException("Signed policy identity does not match the Velopack release.");
        }
        if (!string.Equals(policy.RuntimeLane, _paths.RuntimeLane, StringComparison.Ordinal))
        {
            throw new CryptographicException("Update runtime lane does not match this installation.");
        }
        // The package id and channel are checked only for a Velopack installation, and the package
        // id only when the installation reports one. The runtime lane above is always checked.
        if (_paths.IsVelopackInstalled && !string.IsNullOrWhiteSpace(_paths.PackageId)
            && !string.Equals(policy.PackageId, _paths.PackageId, StringComparison.Ordinal))
        {
            throw new CryptographicException("Update package identity does not match this installation.");
        }
        if (_paths.IsVelopackInstalled && !string.Equals(policy.Channel, _paths.Channel, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Update channel does not match this installation.");
        }
        // A feed entry without a hash skips this comparison. The downloaded file is still hashed
        // against the policy in VerifyDownloadedPackageAsync.
        if (!string.IsNullOrWhiteSpace(release.SHA256)
            && !string.Equals(policy.PackageSha256, release.SHA256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Signed policy SHA-256 does not match the Velopack feed.");
        }
    }

    private async Task VerifyDownloadedPackageAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken)
    {
        // Expects Velopack to leave the full package under the installation's packages directory
        // with the file name named in the policy.
        var packagePath = Path.Combine(_paths.PackagesDirectory, policy.PackageFile);
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException("Velopack did not produce the signed target full package.", packagePath);
        }
        var sha256 = await Sha256FileAsync(packagePath, cancellationToken).ConfigureAwait(false);
        // The computed hash is lowercase hex, so the comparison ignores case in case the policy
        // stores it in uppercase.
        if (!sha256.Equals(policy.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Downloaded package SHA-256 does not match the signed update policy.");
        }
    }

    private async Task<string> PersistMigrationBundleAsync(UpdateCompatibilityPolicy policy, CancellationToken cancellationToken)
    {
        var downloaded = await _policySource.DownloadMigrationBundleAsync(policy, cancellationToken).ConfigureAwait(false);
        // The bundle is copied into UpdateStateDirectory/Migrations/<version>. Overwriting lets a
        // repeated download of the same version replace the earlier copy.
        var directory = Path.Combine(_paths.UpdateStateDirectory, "Migrations", policy.Version);
        Directory.CreateDirectory(directory);
        var persistent = Path.Combine(directory, Path.GetFileName(downloaded));
        File.Copy(downloaded, persistent, overwrite: true);
        return persistent;
    }

    /// <summary>
    /// Hashes in 81920-byte chunks without loading the whole file, and returns 64 lowercase hex
    /// characters.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0) sha.TransformBlock(buffer, 0, read, null, 0);
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return string.Concat((sha.Hash ?? Array.Empty<byte>()).Select(x => x.ToString("x2")));
    }

    /// <summary>
    /// A required migration maps to DatabaseMigrationRequired with download still allowed. The
    /// blocked dispositions map to CompatibilityBlocked, and any other disposition shows the
    /// decision's own message.
    /// </summary>
    private ApplicationUpdateSnapshot CompatibilitySnapshot(UpdateCompatibilityDecision decision, string? currentVersion, string? targetVersion)
    {
        var migration = decision.Disposition == UpdateCompatibilityDisposition.DatabaseMigrationRequired;
        var message = decision.Disposition switch
        {
            UpdateCompatibilityDisposition.DatabaseMigrationRequired => $"يتطلب الإصدار {targetVersion} ترقية Product DB من schema {decision.CurrentProductSchema} إلى {decision.TargetProductSchema}. ستُجهز الحزمة أولًا دون تغيير القاعدة الحالية.",
            UpdateCompatibilityDisposition.BlockedSchemaTooOld => $"تم حظر الإصدار {targetVersion}: Product DB schema {decision.CurrentProductSchema} أقدم من الحد الأدنى {decision.MinProductSchema}.",
            UpdateCompatibilityDisposition.BlockedUnsafeDowngrade => $"تم حظر الإصدار {targetVersion}: Product DB schema {decision.CurrentProductSchema} أحدث من schema المستهدف {decision.TargetProductSchema}.",
            _ => decision.Message
        };
        return Snapshot(
            migration ? ApplicationUpdateStage.DatabaseMigrationRequired : ApplicationUpdateStage.CompatibilityBlocked,
            message, currentVersion, targetVersion, canCheck: true, canDownload: migration,
            currentProductSchema: decision.CurrentProductSchema, minProductSchema: decision.MinProductSchema, targetProductSchema: decision.TargetProductSchema);
    }

    /// <summary>
    /// Two exception types are matched by type name rather than by type. Any unmatched exception
    /// shows its own message after the prefix.
    /// </summary>
    private ApplicationUpdateSnapshot ErrorSnapshot(string prefix, Exception ex)
    {
        var detail = ex switch
        {
            CryptographicException => "فشل التحقق من التوقيع أو سلامة الحزمة.",
            HttpRequestException => "تعذر الاتصال بمصدر التحديث الموثوق.",
            UnauthorizedAccessException => "لا توجد صلاحية كافية لمسار التحديث الدائم.",
            _ when ex.GetType().Name == "AcquireLockFailedException" => "توجد عملية تحديث أخرى قيد التنفيذ.",
            _ when ex.GetType().Name == "ChecksumFailedException" => "فشل التحقق من checksum الخاص بحزمة Velopack.",
            _ => ex.Message
        };
        return Snapshot(ApplicationUpdateStage.Error, $"{prefix}: {detail}", canCheck: HasSource);
    }

    private void ClearPending()
    {
        _pendingUpdate = null;
        _pendingPolicy = null;
        _persistentMigrationBundle = null;
    }

    /// <summary>
    /// An imported offline source counts even when online updates are disabled. Both cases need a
    /// non-blank source.
    /// </summary>
    private bool HasSource => (_isOffline || _options.Enabled) && !string.IsNullOrWhiteSpace(_activeSource);
    /// <summary>
    /// The manager is cached until the source changes and throws when no source is set.
    /// </summary>
    private UpdateManager GetOrCreateManager() => _manager ??= new UpdateManager(
        _activeSource ?? throw new InvalidOperationException("Update source is not configured."),
        new UpdateOptions { MaximumDeltasBeforeFallback = -1 });
    /// <summary>
    /// StateChanged fires on every call, including progress-only updates. Logging happens only when
    /// the stage changes, at Warning level for Error and CompatibilityBlocked and at Information
    /// level otherwise.
    /// </summary>
    private ApplicationUpdateSnapshot Set(ApplicationUpdateSnapshot snapshot)
    {
        var previousStage = Current.Stage;
        Current = snapshot;
        if (previousStage != snapshot.Stage)
        {
            if (snapshot.Stage is ApplicationUpdateStage.Error or ApplicationUpdateStage.CompatibilityBlocked)
            {
                _logger.LogWarning(
                    UpdateLogEvents.StageChanged,
                    "Application update stage changed. PreviousStage={PreviousStage} Stage={Stage} CurrentVersion={CurrentVersion} AvailableVersion={AvailableVersion} CurrentSchema={CurrentSchema} TargetSchema={TargetSchema}",
                    previousStage,
                    snapshot.Stage,
                    snapshot.CurrentVersion,
                    snapshot.AvailableVersion,
                    snapshot.CurrentProductSchema,
                    snapshot.TargetProductSchema);
            }
            else
            {
                _logger.LogInformation(
                    UpdateLogEvents.StageChanged,
                    "Application update stage changed. PreviousStage={PreviousStage} Stage={Stage} CurrentVersion={CurrentVersion} AvailableVersion={AvailableVersion} CurrentSchema={CurrentSchema} TargetSchema={TargetSchema}",
                    previousStage,
                    snapshot.Stage,
                    snapshot.CurrentVersion,
                    snapshot.AvailableVersion,
                    snapshot.CurrentProductSchema,
                    snapshot.TargetProductSchema);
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
    /// The source label follows _isOffline, and the channel and runtime lane fall back to the
    /// installation's values when the caller passes none.
    /// </summary>
    private ApplicationUpdateSnapshot Snapshot(ApplicationUpdateStage stage, string message, string? currentVersion = null, string? availableVersion = null, bool canCheck = false, bool canDownload = false, bool canApply = false, int? currentProductSchema = null, int? minProductSchema = null, int? targetProductSchema = null, int downloadProgress = 0, string? channel = null, string? runtimeLane = null)
        => new(stage, currentVersion, availableVersion, message, canCheck, canDownload, canApply, currentProductSchema, minProductSchema, targetProductSchema, downloadProgress, _isOffline ? "Offline" : "Online", channel ?? _paths.Channel, runtimeLane ?? _paths.RuntimeLane);
}
