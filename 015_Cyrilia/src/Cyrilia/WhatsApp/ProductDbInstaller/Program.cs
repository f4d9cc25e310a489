/*
 * Inspects a Product database over SQL and, depending on the parsed mode, does one of three
 * things: prints a read-only plan, upgrades an existing recognized database through the migration
 * orchestrator, or runs the migration bundle on an empty database once its name has been
 * confirmed. RunAsync resolves the data root, starts logging and loads Config\.env, then builds
 * SQL access from the chosen driver. It then reads the database state once, checks that Product DB
 * and Exchange are different databases, prints the plan and branches by mode. The validation
 * helpers throw InstallerSafetyException, which becomes exit code 3; any other failure inside the
 * try becomes 4, and usage errors become 2. Each run gets a random reference that is written to
 * both the log and the console.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Configuration;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
using Cyrilia.WhatsApp.Observability;
using Serilog;

namespace Cyrilia.WhatsApp.ProductDbInstaller;

internal static class Program
{
    /// <summary>
    /// Exit codes returned to the caller. Code 5 comes only from prepare on an empty database and
    /// tells the caller to run initialize with a confirmed name.
    /// </summary>
    private const int Success = 0;
    private const int UsageFailure = 2;
    private const int SafetyBlock = 3;
    private const int OperationFailure = 4;
    private const int FirstInitializationConfirmationRequired = 5;

    public static int Main(string[] args)
    {
        // Blocks synchronously on the async pipeline. Only usage errors are caught here; they come
        // from option parsing or ResolveDataRoot before logging starts, so no operation reference
        // exists yet. Any other exception thrown before the try block in RunAsync propagates out
        // of Main.
        try { return RunAsync(args).GetAwaiter().GetResult(); }
        catch (InstallerUsageException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine("Run ProductDbInstaller help to display usage instructions.");
            return UsageFailure;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        InstallerOptions options = InstallerOptions.Parse(args);
        // Help returns before any data root, directory, logging or database access.
        if (options.Mode == InstallerMode.Help) { WriteHelp(); return Success; }

        string dataRoot = ResolveDataRoot(options.DataRoot);
        // Creates the Config folder before logging starts and before the .env lookup, even for
        // runs that are later blocked.
        Directory.CreateDirectory(Path.Combine(dataRoot, "Config"));
        using LoggingRuntime logging = CyriliaLogging.Start("ProductDbInstaller", dataRoot);
        global::Serilog.ILogger logger = logging.Logger.ForContext("SourceContext", nameof(ProductDbInstaller));
        // The "N" format gives 32 hex digits without dashes. The same value appears in log entries
        // and console output so an operator can match them.
        string reference = Guid.NewGuid().ToString("N");
        try
        {
            // Loaded before any environment variable is read, so the CYRILIA_* settings below can
            // come from Config\.env as well as from the system environment.
            DotEnvBootstrap.LoadForApplication(Path.Combine(dataRoot, "Config"), true);
            string? connectionString = Environment.GetEnvironmentVariable("CYRILIA_PRODUCT_DB");
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                // Thrown inside the try, so a missing connection string is reported as a safety
                // block (exit 3) and logged with its reason code.
                throw new InstallerSafetyException("CYRILIA_PRODUCT_DB is not configured in the system environment or .env file.", "CONFIGURATION_REQUIRED");
            }

            // If CYRILIA_SQL_DRIVER is unset, SqlClient is used. Surrounding whitespace is
            // trimmed before matching.
            string driver = (Environment.GetEnvironmentVariable("CYRILIA_SQL_DRIVER") ?? "SqlClient").Trim();
            (ISqlConnectionFactory factory, ISqlCommandDialect dialect) = CreateSqlAccess(connectionString, driver);
            // The release policy is read from the executable's own directory. It supplies the
            // target and minimum schema, the release version and the migration bundle check.
            InstallerReleasePolicy policy = InstallerReleasePolicy.Load(AppContext.BaseDirectory);
            ProductDatabaseProvisioningInspector inspector = new(factory);
            // This single snapshot drives the Exchange check, the printed plan, the validation and
            // the schema passed to migration.
            ProductDatabaseProvisioningState before = await inspector.ReadAsync(CancellationToken.None).ConfigureAwait(false);
            // Runs in every mode, including plan, before anything is printed.
            await EnsureExchangeIsSeparateAsync(before, driver).ConfigureAwait(false);
            // The plan is printed before validation, so the operator sees the database name and
            // classification even when the run is then blocked.
            PrintPlan(before, policy);

            // Plan mode applies the same rules initialize uses but changes nothing. A blocked plan
            // still exits with 3 after printing.
            if (options.Mode == InstallerMode.Plan) { ValidatePlan(before, policy); return Success; }
            if (options.Mode == InstallerMode.Prepare)
            {
                // An empty database passes this check only if db_owner is available; otherwise it
                // is blocked with exit 3 instead of reaching exit 5.
                ValidatePreparation(before, policy);
                if (before.IsEmpty)
                {
                    Console.WriteLine("First initialization requires database-name confirmation. Run initialize --confirm-database with the database name shown above.");
                    return FirstInitializationConfirmationRequired;
                }
                // Returns before the bundle check, so a database already at target needs no
                // service or bundle access.
                if (before.SchemaVersion == policy.TargetProductSchema)
                {
                    Console.WriteLine("The database is already initialized and compatible; no changes were made.");
                    return Success;
                }
                // Only Required creates a backup service writing under DataRoot\Backups; any other
                // parsed mode passes null and relies on the mode value alone.
                ProductDatabaseBackupMode backupMode = ProductDatabaseBackupPolicy.Parse(Environment.GetEnvironmentVariable("CYRILIA_UPDATE_BACKUP_POLICY"));
                // The bundle is verified before the orchestrator is built. The failure hint below
                // points at the bundle checksum when this fails.
                string migrationBundle = policy.VerifyLocalMigrationBundle(AppContext.BaseDirectory);
                // The orchestrator receives the schema reader, the migration runner and a
                // controller for the Worker service. The service name defaults to
                // Cyrilia.WhatsApp.Worker when --service-name is not given.
                ProductDatabaseMigrationOrchestrator migrationOrchestrator = new(
                    new ProductSchemaStateProvider(factory),
                    new ProductMigrationRunner(factory, dialect),
                    new WindowsWorkerServiceController(options.ServiceName ?? "Cyrilia.WhatsApp.Worker"),
                    backupMode == ProductDatabaseBackupMode.Required ? new ProductDatabaseBackupService(factory, dialect, Path.Combine(dataRoot, "Backups")) : null,
                    backupMode: backupMode);
                logger.Information("Product DB preparation started. SchemaBefore={SchemaBefore} TargetSchema={TargetSchema} BackupMode={BackupMode} Reference={Reference}", before.SchemaVersion, policy.TargetProductSchema, backupMode, reference);
                // The request carries the release version, the current schema from the snapshot,
                // the target schema and the verified bundle path.
                ProductDatabaseMigrationResult migration = await migrationOrchestrator.ExecuteAsync(new ProductDatabaseMigrationRequest(policy.Version, before.SchemaVersion!.Value, policy.TargetProductSchema, migrationBundle), CancellationToken.None).ConfigureAwait(false);
                // The state is read again so success is judged from the database itself, not only
                // from the orchestrator's report.
                ProductDatabaseProvisioningState after = await inspector.ReadAsync(CancellationToken.None).ConfigureAwait(false);
                // All three conditions must hold. For example, with a target of 7, a result
                // reporting 7 while the re-read shows 6 throws here and ends with exit 4.
                if (!migration.Succeeded || migration.SchemaAfter != policy.TargetProductSchema || after.SchemaVersion != policy.TargetProductSchema)
                {
                    throw new InvalidOperationException("Product DB preparation did not reach the release target schema.");
                }
                logger.Information("Product DB preparation completed. SchemaAfter={SchemaAfter} Reference={Reference}", after.SchemaVersion, reference);
                // Nothing here starts the Worker; the message hands that step to the surrounding
                // installation.
                Console.WriteLine($"Product DB upgraded successfully to schema {after.SchemaVersion}. Worker remains stopped until installation and health checks complete.");
                Console.WriteLine("Operation reference: " + reference);
                return Success;
            }

            // Any mode other than Help, Plan or Prepare reaches this path. The confirmation name
            // is checked even when the database is already at target.
            ValidateInitialization(options, before, policy);
            if (before.SchemaVersion == policy.TargetProductSchema)
            {
                Console.WriteLine("The database is already initialized and compatible; no changes were made.");
                return Success;
            }
            string bundlePath = policy.VerifyLocalMigrationBundle(AppContext.BaseDirectory);
            ProductMigrationRunner runner = new(factory, dialect);
            logger.Information("Fresh Product DB initialization started. DatabaseName={DatabaseName} TargetSchema={TargetSchema} Reference={Reference}", before.DatabaseName, policy.TargetProductSchema, reference);
            (int schemaBefore, int schemaAfter) result = await runner.ExecuteBundleAsync(bundlePath, 0, policy.TargetProductSchema, CancellationToken.None).ConfigureAwait(false);
            ProductDatabaseProvisioningState initialized = await inspector.ReadAsync(CancellationToken.None).ConfigureAwait(false);
            // Both the runner's result and a fresh read must equal the target; otherwise the run
            // ends with exit 4.
            if (result.schemaAfter != policy.TargetProductSchema || initialized.SchemaVersion != policy.TargetProductSchema)
            {
                throw new InvalidOperationException("Product DB initialization did not reach the release target schema.");
            }

            logger.Information("Fresh Product DB initialization completed. DatabaseName={DatabaseName} SchemaAfter={SchemaAfter} Reference={Reference}", initialized.DatabaseName, initialized.SchemaVersion, reference);
            Console.WriteLine($"Product DB was initialized successfully to schema {initialized.SchemaVersion}.");
            Console.WriteLine("Operation reference: " + reference);
            return Success;
        }
        catch (InstallerSafetyException exception)
        {
            // Only the reason code and reference go to the log at warning level. Every safety
            // check runs before any migration, which is why the console can say nothing changed.
            logger.Warning("Product DB initialization was blocked. ReasonCode={ReasonCode} Reference={Reference}", exception.ReasonCode, reference);
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine("No changes were made. Operation reference: " + reference);
            return SafetyBlock;
        }
        catch (Exception exception)
        {
            // The full exception goes only to the log. The console gets a generic message so
            // exception text, which may include connection details, is not printed.
            logger.Error(exception, "Product DB installer failed. Reference={Reference}", reference);
            Console.Error.WriteLine("Product DB preparation or initialization could not be completed. Review the ProductDbInstaller log and never send the connection string or password.");
            // The extra guidance is printed only for prepare, because a failed orchestrator run
            // may have left migrations partly applied.
            if (options.Mode == InstallerMode.Prepare)
            {
                Console.Error.WriteLine("Check the migration bundle checksum, SQL db_owner permissions, Worker service access, and CYRILIA_UPDATE_BACKUP_POLICY (Required or External). Keep Worker stopped until the exact target schema and installation health are verified; a failed migration may have applied changes.");
            }
            Console.Error.WriteLine("Operation reference: " + reference);
            return OperationFailure;
        }
    }

    /// <summary>
    /// The driver match ignores case, so "odbc" selects the ODBC factory with positional
    /// parameters. Any other value throws a safety exception, which gives exit 3 when raised inside
    /// RunAsync's try.
    /// </summary>
    private static (ISqlConnectionFactory Factory, ISqlCommandDialect Dialect) CreateSqlAccess(string connectionString, string driver)
        => driver.Equals("SqlClient", StringComparison.OrdinalIgnoreCase)
            ? (new SqlClientConnectionFactory(connectionString), new NamedSqlCommandDialect())
            : driver.Equals("Odbc", StringComparison.OrdinalIgnoreCase)
                ? (new OdbcConnectionFactory(connectionString), new PositionalOdbcCommandDialect())
                : throw new InstallerSafetyException("CYRILIA_SQL_DRIVER must be set to SqlClient or Odbc.", "UNSUPPORTED_SQL_DRIVER");

    /// <summary>
    /// The check is skipped when CYRILIA_EXCHANGE_DB is blank. When it runs, it uses the same
    /// driver as the Product DB.
    /// </summary>
    private static async Task EnsureExchangeIsSeparateAsync(ProductDatabaseProvisioningState product, string driver)
    {
        string? exchangeConnection = Environment.GetEnvironmentVariable("CYRILIA_EXCHANGE_DB");
        if (string.IsNullOrWhiteSpace(exchangeConnection)) { return; }
        // Only the connection factory is used; the dialect is discarded. The opened connection is
        // disposed by the using block below.
        DbConnection connection = await CreateSqlAccess(exchangeConnection, driver).Item1.OpenAsync(CancellationToken.None).ConfigureAwait(false);
        using (connection)
        {
            using DbCommand command = connection.CreateCommand();
            // Asks the Exchange connection for its server name and current database name, which
            // are compared with the Product DB snapshot.
            command.CommandText = "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ServerName')), DB_NAME();";
            using DbDataReader reader = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false);
            // No row means the identity cannot be compared, so the run is blocked rather than
            // assumed safe.
            if (!await reader.ReadAsync(CancellationToken.None).ConfigureAwait(false)) { throw new InstallerSafetyException("Could not verify that Product DB is separate from Exchange.", "EXCHANGE_IDENTITY_UNAVAILABLE"); }
            string exchangeServer = Convert.ToString(reader[0]) ?? string.Empty;
            string exchangeDatabase = Convert.ToString(reader[1]) ?? string.Empty;
            // Both values must match, ignoring case, to refuse. For example, SRV1/Cyrilia against
            // srv1/CYRILIA is refused, while SRV2/Cyrilia passes.
            if (product.ServerName.Equals(exchangeServer, StringComparison.OrdinalIgnoreCase) && product.DatabaseName.Equals(exchangeDatabase, StringComparison.OrdinalIgnoreCase))
            {
                throw new InstallerSafetyException("Initialization was refused because CYRILIA_PRODUCT_DB and CYRILIA_EXCHANGE_DB point to the same database.", "PRODUCT_EQUALS_EXCHANGE");
            }
        }
    }

    /// <summary>
    /// ValidatePlan runs first, so a name mismatch is reported only for states the plan rules
    /// already accept.
    /// </summary>
    private static void ValidateInitialization(InstallerOptions options, ProductDatabaseProvisioningState state, InstallerReleasePolicy policy)
    {
        ValidatePlan(state, policy);
        string? confirmed = options.ConfirmedDatabase;
        if (string.IsNullOrWhiteSpace(confirmed) || !confirmed.Equals(state.DatabaseName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InstallerSafetyException("The confirmed database name does not match the connected database. Use --confirm-database with the name shown in the plan.", "DATABASE_CONFIRMATION_MISMATCH");
        }
    }

    private static void ValidatePreparation(ProductDatabaseProvisioningState state, InstallerReleasePolicy policy)
    {
        // Anything that is not a writable, non-system, recognized database at or below target goes
        // through the plan rules. This is how an empty database, which has db_owner, gets through
        // prepare.
        if (state.IsSystemDatabase || !state.IsReadWrite || !state.IsRecognizedProductDatabase || state.SchemaVersion > policy.TargetProductSchema)
        {
            ValidatePlan(state, policy);
            return;
        }

        // A database already at target needs no db_owner check, since no changes will be made.
        if (state.SchemaVersion == policy.TargetProductSchema) { return; }
        // For example, with a minimum of 4, schema 3 is refused as DATABASE_TOO_OLD.
        if (state.SchemaVersion < policy.MinProductSchema)
        {
            throw new InstallerSafetyException($"The Product DB schema {state.SchemaVersion} is below the supported minimum {policy.MinProductSchema}. Use a compatible intermediate release before installing this version.", "DATABASE_TOO_OLD");
        }
        if (!state.IsDatabaseOwner) { throw new InstallerSafetyException("The current SQL identity is not a member of db_owner and cannot upgrade the database.", "DB_OWNER_REQUIRED"); }
    }

    /// <summary>
    /// The checks run in this order: system database, read-write mode, equal to target, newer than
    /// target, recognized below target, unknown non-empty, then db_owner. A recognized database
    /// below target is always rejected here, which is why prepare skips this method for it.
    /// </summary>
    private static void ValidatePlan(ProductDatabaseProvisioningState state, InstallerReleasePolicy policy)
    {
        if (state.IsSystemDatabase) { throw new InstallerSafetyException("SQL Server system databases are not allowed. Select a dedicated Product DB.", "SYSTEM_DATABASE"); }
        if (!state.IsReadWrite) { throw new InstallerSafetyException("Product DB is not in READ_WRITE mode.", "DATABASE_NOT_WRITABLE"); }
        if (state.SchemaVersion == policy.TargetProductSchema) { return; }
        if (state.SchemaVersion > policy.TargetProductSchema)
        {
            throw new InstallerSafetyException($"The database schema {state.SchemaVersion} is newer than this release's target {policy.TargetProductSchema}. Use a compatible release; this installer cannot downgrade the database.", "DATABASE_NEWER_THAN_RELEASE");
        }
        if (state.IsRecognizedProductDatabase)
        {
            // The recovery hint depends on the minimum schema. At or above it, the hint points to
            // the application's startup upgrade; below it, to an intermediate release.
            string recovery = state.SchemaVersion >= policy.MinProductSchema
                ? " If the new release files are already installed, close this installer, open Cyrilia to complete its verified startup upgrade, then rerun this installer after successful startup."
                : " Use a compatible intermediate release before installing this version.";
            throw new InstallerSafetyException($"The database is initialized at schema {state.SchemaVersion}; this release requires {policy.TargetProductSchema}. Upgrade it through the system updater, not the first-time initialization tool.{recovery}", "EXISTING_DATABASE_REQUIRES_UPDATER");
        }
        if (!state.IsEmpty) { throw new InstallerSafetyException("The database is not empty and is not a recognized Product DB; initialization was refused to protect the data.", "UNKNOWN_NONEMPTY_DATABASE"); }
        if (!state.IsDatabaseOwner) { throw new InstallerSafetyException("The current SQL identity is not a member of db_owner and cannot initialize the database.", "DB_OWNER_REQUIRED"); }
    }

    private static void PrintPlan(ProductDatabaseProvisioningState state, InstallerReleasePolicy policy)
    {
        // A null schema version is shown as "not initialized".
        string schema = state.SchemaVersion?.ToString() ?? "not initialized";
        // The order matters: a system database is labeled rejected even if it is also empty.
        string classification = state.IsSystemDatabase ? "rejected system database"
            : state.IsEmpty ? "empty database; initialization requires confirmation and db_owner"
            : state.IsRecognizedProductDatabase ? "existing Product DB"
            : "unknown non-empty database - rejected";
        Console.WriteLine("Product DB plan (read-only):");
        Console.WriteLine("  Database name: " + state.DatabaseName);
        Console.WriteLine("  Current schema: " + schema);
        Console.WriteLine($"  Release target schema: {policy.TargetProductSchema}");
        Console.WriteLine("  Classification: " + classification);
        Console.WriteLine("  Database mode: " + (state.IsReadWrite ? "READ_WRITE" : "not READ_WRITE"));
        Console.WriteLine("  db_owner permission: " + (state.IsDatabaseOwner ? "available" : "not available"));
    }

    /// <summary>
    /// Precedence is the command-line value, then CYRILIA_DATA_ROOT, then
    /// CommonApplicationData\Cyrilia\WhatsApp. A relative path, a bare drive root, or a UNC path
    /// is rejected.
    /// </summary>
    private static string ResolveDataRoot(string? configured)
    {
        string? selected = configured;
        if (string.IsNullOrWhiteSpace(selected)) { selected = Environment.GetEnvironmentVariable("CYRILIA_DATA_ROOT"); }
        if (string.IsNullOrWhiteSpace(selected)) { selected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyrilia", "WhatsApp"); }
        // The path is checked before GetFullPath, so a relative value is never resolved against
        // the current directory.
        if (!Path.IsPathRooted(selected)) { throw new InstallerUsageException("--data-root must be an absolute path."); }
        string full = Path.GetFullPath(selected);
        string? root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For example, "C:\" becomes "C:" after trimming, which equals the trimmed root "C:", so
        // it is rejected.
        if (full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InstallerUsageException("A drive root cannot be used as the data path.");
        }
        // Applies to paths that get past the root check, such as a folder below a UNC share.
        if (full.StartsWith("\\\\", StringComparison.Ordinal)) { throw new InstallerUsageException("The data path must be local and cannot be a UNC path."); }
        return full;
    }

    private static void WriteHelp()
    {
        // The help text states the exit code 5 behavior and the --confirm-database rule, so it
        // must change whenever RunAsync's branches or exit codes change.
        Console.WriteLine("Cyrilia Product DB Installer");
        Console.WriteLine();
        Console.WriteLine("Safe read-only inspection:");
        Console.WriteLine("  Cyrilia.WhatsApp.ProductDbInstaller.exe plan [--data-root <path>]");
        Console.WriteLine();
        Console.WriteLine("Prepare an existing Product DB for this release without prompting:");
        Console.WriteLine("  Cyrilia.WhatsApp.ProductDbInstaller.exe prepare [--data-root <path>] [--service-name <name>]");
        Console.WriteLine("An empty database returns exit code 5 and requires the explicit initialize command below.");
        Console.WriteLine("Preparation keeps Worker stopped; the installer owns subsequent installation and health checks.");
        Console.WriteLine();
        Console.WriteLine("Initialize a new empty database only:");
        Console.WriteLine("  Cyrilia.WhatsApp.ProductDbInstaller.exe initialize --confirm-database <database> [--data-root <path>]");
        Console.WriteLine();
        Console.WriteLine("The tool reads CYRILIA_PRODUCT_DB from the system environment or Config\\.env and never accepts a connection string on the command line.");
        Console.WriteLine("Use prepare to upgrade an existing Product DB. initialize remains limited to first initialization.");
    }
}
