/*
 * Sets up Serilog structured logging under a program root. Start builds a per-application log
 * directory and a Config directory, copies a shipped JSON config there once, then hands off to
 * LoggingRuntime.Create. Create loads and validates CyriliaLoggingOptions, prunes old logs, and
 * builds an async rolling CLEF file sink (plus an optional console sink) whose minimum level sits
 * behind a LoggingLevelSwitch; it also installs the logger as the global Log.Logger. A timer
 * rereads the config every minute to move that switch and rerun retention. If directory setup
 * fails with an I/O or access error, Start returns a runtime with a sink-less logger and
 * IsOperational false instead of throwing.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Cyrilia.WhatsApp.Observability
{
    public static class CyriliaLogging
    {
        public static LoggingRuntime Start(string applicationName, string? programDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(applicationName))
                throw new ArgumentException("Application name is required.", nameof(applicationName));

            // With no directory given, logs and config live beside the application's base
            // directory.
            string programRoot = Path.GetFullPath(programDirectory ?? AppContext.BaseDirectory);
            // The raw name is still what gets stamped on events; only the directory name is
            // sanitized.
            string safeApplicationName = SafePathSegment(applicationName);
            string logDirectory = Path.Combine(programRoot, "Logs", safeApplicationName);
            string configDirectory = Path.Combine(programRoot, "Config");
            string configurationPath = Path.Combine(configDirectory, "cyrilia-logging.json");

            try
            {
                Directory.CreateDirectory(logDirectory);
                Directory.CreateDirectory(configDirectory);
                // Seeding must come after the Config directory exists, since the copy opens the
                // destination with CreateNew.
                SeedPersistentConfiguration(configurationPath);
                SelfLogFallback selfLog = SelfLogFallback.Start(logDirectory);
                return LoggingRuntime.Create(applicationName, configurationPath, logDirectory, selfLog);
            }
            catch (IOException ex)
            {
                System.Diagnostics.Trace.WriteLine("Cyrilia logging could not start: " + ex);
                return LoggingRuntime.CreateUnavailable(applicationName, configurationPath, logDirectory);
            }
            catch (UnauthorizedAccessException ex)
            {
                System.Diagnostics.Trace.WriteLine("Cyrilia logging could not start: " + ex);
                return LoggingRuntime.CreateUnavailable(applicationName, configurationPath, logDirectory);
            }
        }

        /// <summary>
        /// Copies the default config shipped next to the binaries into Config, but only when no
        /// persistent copy exists yet, so later edits to the persistent file are never overwritten.
        /// </summary>
        private static void SeedPersistentConfiguration(string configurationPath)
        {
            if (File.Exists(configurationPath)) return;

            string sourcePath = Path.Combine(
                Path.GetFullPath(AppContext.BaseDirectory),
                "cyrilia-logging.json");
            // Skips when nothing is shipped, or when both paths resolve to the same file
            // (case-insensitively) and a copy would target its own source.
            if (!File.Exists(sourcePath)
                || string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(configurationPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A racing process may have created the file; CreateNew keeps the persistent
            // configuration owned by one process and prevents partial overwrites.
            try
            {
                using var source = File.OpenRead(sourcePath);
                using var destination = new FileStream(configurationPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                source.CopyTo(destination);
            }
            catch (IOException) when (File.Exists(configurationPath))
            {
            }
        }

        /// <summary>
        /// Trims the name and replaces each invalid file-name character with '_', e.g. "Bot:Main"
        /// becomes "Bot_Main"; path separators count as invalid, so the result stays a single
        /// directory level.
        /// </summary>
        private static string SafePathSegment(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = value.Trim().ToCharArray();
            for (int index = 0; index < chars.Length; index++)
                if (Array.IndexOf(invalid, chars[index]) >= 0) chars[index] = '_';
            return new string(chars);
        }
    }

    public sealed class LoggingRuntime : IDisposable
    {
        /// <summary>
        /// Null only in the unavailable runtime, which turns RefreshConfigurationAndRetention into
        /// a no-op.
        /// </summary>
        private readonly LoggingLevelSwitch? _levelSwitch;
        /// <summary>
        /// The root Logger, kept separately from the ForContext child in Logger because disposing
        /// it is what flushes the async sinks.
        /// </summary>
        private readonly IDisposable? _loggerOwner;
        private readonly SelfLogFallback? _selfLog;
        private readonly System.Threading.Timer? _maintenanceTimer;
        private bool _disposed;
        /// <summary>
        /// Serializes maintenance with Dispose, so Dispose waits for a refresh already in progress.
        /// </summary>
        private readonly object _gate = new object();

        private LoggingRuntime(string applicationName, string configurationPath, string logDirectory, ILogger logger, IDisposable? loggerOwner, LoggingLevelSwitch? levelSwitch, SelfLogFallback? selfLog, System.Threading.Timer? maintenanceTimer, bool isOperational)
        {
            ApplicationName = applicationName;
            ConfigurationPath = configurationPath;
            LogDirectory = logDirectory;
            Logger = logger;
            _loggerOwner = loggerOwner;
            _levelSwitch = levelSwitch;
            _selfLog = selfLog;
            _maintenanceTimer = maintenanceTimer;
            IsOperational = isOperational;
        }

        public string ApplicationName { get; }
        public string ConfigurationPath { get; }
        public string LogDirectory { get; }
        public ILogger Logger { get; }
        public bool IsOperational { get; }

        internal static LoggingRuntime Create(string applicationName, string configurationPath, string logDirectory, SelfLogFallback selfLog)
        {
            CyriliaLoggingOptions options;
            try
            {
                options = CyriliaLoggingOptions.Load(configurationPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
            {
                // A broken config file degrades to defaults rather than stopping startup.
                selfLog.WriteDirect("Invalid logging configuration; defaults are active. " + ex.Message);
                options = new CyriliaLoggingOptions();
            }
            // Pruning runs before the sink opens its first file.
            LogDirectoryRetention.Apply(logDirectory, options, DateTime.UtcNow);

            var levelSwitch = new LoggingLevelSwitch(options.ResolveLevel(DateTimeOffset.UtcNow));
            string version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";
            string processSessionId = Guid.NewGuid().ToString("N");
            var formatter = new RedactingJsonFormatter();
            // With the daily interval, Serilog inserts the day stamp before the extension, which
            // is why retention filters on ".clef".
            string path = Path.Combine(logDirectory, "cyrilia-.clef");

            // Microsoft and HttpClient sources are held at Warning whatever the switch says.
            var loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(levelSwitch)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .Enrich.With(new RequiredLogPropertiesEnricher(applicationName, version, processSessionId))
                .WriteTo.Async(sink =>
                {
                    sink.File(
                        formatter: formatter,
                        path: path,
                        rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: options.FileSizeLimitMb * 1024L * 1024L,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: options.RetainedFileCountLimit,
                        retainedFileTimeLimit: TimeSpan.FromDays(options.RetainedDays),
                        shared: true,
                        flushToDiskInterval: TimeSpan.FromSeconds(2));
                }, options.AsyncBufferSize);

            if (options.ConsoleEnabled)
                loggerConfiguration = loggerConfiguration.WriteTo.Async(sink => sink.Console(formatter), options.AsyncBufferSize);

            Logger logger = loggerConfiguration.CreateLogger();
            ILogger applicationLogger = logger.ForContext("SourceContext", applicationName);
            // Replaces the process-wide static logger, so code using Log directly writes through
            // these sinks.
            Log.Logger = applicationLogger;

            // Declared before the timer so the callback can capture it; the null check covers a
            // tick before assignment.
            LoggingRuntime? runtime = null;
            var maintenanceTimer = new System.Threading.Timer(_ => runtime?.RefreshConfigurationAndRetention(),
                null,
                TimeSpan.FromSeconds(15),
                TimeSpan.FromMinutes(1));

            runtime = new LoggingRuntime(applicationName, configurationPath, logDirectory, applicationLogger, logger, levelSwitch, selfLog, maintenanceTimer, true);
            runtime.Logger.Information("Structured logging initialized for {ApplicationName} at level {MinimumLevel}.", applicationName, levelSwitch.MinimumLevel.ToString());
            return runtime;
        }

        internal static LoggingRuntime CreateUnavailable(string applicationName, string configurationPath, string logDirectory)
        {
            // A logger with no sinks discards every event; passing it as both logger and owner
            // lets Dispose still release it.
            Logger logger = new LoggerConfiguration().CreateLogger();
            return new LoggingRuntime(applicationName, configurationPath, logDirectory, logger, logger, null, null, null, false);
        }

        /// <summary>Called by the 60-second maintenance timer.</summary>
        public void RefreshConfigurationAndRetention()
        {
            if (_disposed || _levelSwitch == null) return;
            lock (_gate)
            {
                if (_disposed) return;
                try
                {
                    CyriliaLoggingOptions options = CyriliaLoggingOptions.Load(ConfigurationPath);
                    // Re-resolving each tick means an elapsed DebugUntilUtc drops the level back
                    // within a minute, and manual edits to MinimumLevel take effect without a
                    // restart.
                    _levelSwitch.MinimumLevel = options.ResolveLevel(DateTimeOffset.UtcNow);
                    LogDirectoryRetention.Apply(LogDirectory, options, DateTime.UtcNow);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
                {
                    _selfLog?.WriteDirect("Logging maintenance failed: " + ex.Message);
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // The flag is set under the lock, so a refresh that gets the lock afterwards sees
                // it and returns.
                if (_disposed) return;
                _disposed = true;
            }
            // The timer is stopped before the logger is disposed, so no new refresh is scheduled
            // during shutdown.
            _maintenanceTimer?.Dispose();
            try { _loggerOwner?.Dispose(); }
            catch (Exception ex) { _selfLog?.WriteDirect("Logging shutdown failed: " + ex.Message); }
            finally { _selfLog?.Dispose(); }
        }
    }

    public sealed class CyriliaLoggingOptions
    {
        public string MinimumLevel { get; set; } = "Information";
        public DateTimeOffset? DebugUntilUtc { get; set; }
        public bool ConsoleEnabled { get; set; } = true;
        public int FileSizeLimitMb { get; set; } = 20;
        public int RetainedFileCountLimit { get; set; } = 30;
        public int RetainedDays { get; set; } = 14;
        public int TotalSizeLimitMb { get; set; } = 500;
        public int AsyncBufferSize { get; set; } = 10000;

        internal static CyriliaLoggingOptions Load(string path)
        {
            // A missing file yields defaults; a JSON literal null also yields defaults, via the ??
            // below.
            if (!File.Exists(path)) return new CyriliaLoggingOptions();
            string text = File.ReadAllText(path);
            CyriliaLoggingOptions options = System.Text.Json.JsonSerializer.Deserialize<CyriliaLoggingOptions>(text,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new CyriliaLoggingOptions();
            // Out-of-range values are replaced, not clamped, before any caller sees them.
            options.Validate();
            return options;
        }

        internal LogEventLevel ResolveLevel(DateTimeOffset utcNow)
        {
            // Debug is reachable only through an unexpired DebugUntilUtc; the level from
            // MinimumLevel is never lower than Information.
            if (DebugUntilUtc.HasValue && DebugUntilUtc.Value > utcNow) return LogEventLevel.Debug;
            if (!Enum.TryParse(MinimumLevel, true, out LogEventLevel level)) return LogEventLevel.Information;
            // Levels below Information are raised: "Verbose" resolves to Information, "Warning"
            // stays Warning, and an unparsable name like "Loud" gives Information.
            return level >= LogEventLevel.Information ? level : LogEventLevel.Information;
        }

        internal void Validate()
        {
            FileSizeLimitMb = InRange(FileSizeLimitMb, 1, 1024, 20);
            RetainedFileCountLimit = InRange(RetainedFileCountLimit, 1, 365, 30);
            RetainedDays = InRange(RetainedDays, 1, 365, 14);
            // Runs after FileSizeLimitMb is settled so the total is checked against the final
            // single-file size; e.g. FileSizeLimitMb 50 with TotalSizeLimitMb 30 resets the total
            // to 500.
            TotalSizeLimitMb = InRange(TotalSizeLimitMb, FileSizeLimitMb, 100000, 500);
            AsyncBufferSize = InRange(AsyncBufferSize, 100, 1000000, 10000);
        }

        /// <summary>
        /// Returns fallback, not the nearer bound: InRange(2000, 1, 1024, 20) gives 20.
        /// </summary>
        private static int InRange(int value, int min, int max, int fallback)
        {
            return value < min || value > max ? fallback : value;
        }
    }
}
