/*
 * Runs the installer's Program.Main and InstallerOptions.Parse against a temporary data root, and
 * checks release policy verification of the migration bundle. Each test instance saves the
 * CYRILIA_ environment variables, clears them, and points CYRILIA_DATA_ROOT at a fresh temp
 * folder; Dispose restores the saved values and deletes the folder. Because environment variables
 * are process-wide, the collection turns off parallel runs so tests cannot see each other's
 * settings.
 */
using Cyrilia.WhatsApp.ProductDbInstaller;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.ProductDbInstaller;

[CollectionDefinition("ProductDbInstaller environment", DisableParallelization = true)]
public sealed class ProductDbInstallerEnvironment;

[Collection("ProductDbInstaller environment")]
public sealed class ProductDbInstallerTests : IDisposable
{
    private static readonly string[] Variables = ["CYRILIA_DATA_ROOT", "CYRILIA_ENV_FILE", "CYRILIA_PRODUCT_DB", "CYRILIA_SQL_DRIVER", "CYRILIA_EXCHANGE_DB"];
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before the
    /// test cleared them.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("cyrilia-installer-").FullName;

    public ProductDbInstallerTests()
    {
        // Clearing first means a variable set on the machine cannot leak into a test's outcome.
        foreach (var name in Variables) Environment.SetEnvironmentVariable(name, null);
        Environment.SetEnvironmentVariable("CYRILIA_DATA_ROOT", _root);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Exit codes: 0 for help, 2 for an unknown command, 3 for a missing connection string or an
    /// unknown driver, and 4 for a connection string pointing at an unreachable local port with a
    /// one-second timeout.
    /// </summary>
    [Theory]
    [InlineData("help", null, null, 0)]
    [InlineData("bogus", null, null, 2)]
    [InlineData("plan", null, null, 3)]
    [InlineData("plan", "Server=127.0.0.1,1", "Bogus", 3)]
    [InlineData("plan", "Server=127.0.0.1,1;Database=Cyrilia;Connect Timeout=1;TrustServerCertificate=True", null, 4)]
    public void Main_maps_each_outcome_to_its_exit_code(string command, string? productDb, string? driver, int expected)
    {
        // The connection string comes from <data root>/Config/.env, as in an installed system.
        if (productDb is not null)
        {
            Directory.CreateDirectory(Path.Combine(_root, "Config"));
            // The value is written single-quoted, as the installer's .env reader is expected to
            // accept.
            File.WriteAllText(Path.Combine(_root, "Config", ".env"), $"CYRILIA_PRODUCT_DB='{productDb}'\n");
        }
        Environment.SetEnvironmentVariable("CYRILIA_SQL_DRIVER", driver);

        Assert.Equal(expected, Program.Main([command]));
        // For codes above 2 the log files under Logs must contain a JSON "Reference" field.
        if (expected > 2) Assert.Contains("\"Reference\":\"", string.Concat(Directory.GetFiles(Path.Combine(_root, "Logs"), "*", SearchOption.AllDirectories).Select(File.ReadAllText)));
    }

    /// <summary>
    /// Rows cover a missing value, an unknown option, a repeated option, options that do not belong
    /// to the mode, a service name with a slash, and initialize without a confirmed database.
    /// </summary>
    [Theory]
    [InlineData("plan --data-root")]
    [InlineData("plan --bogus x")]
    [InlineData("plan --data-root a --data-root b")]
    [InlineData("plan --confirm-database Db")]
    [InlineData("plan --service-name Svc")]
    [InlineData("prepare --service-name a/b")]
    [InlineData("initialize")]
    public void Parse_refuses_bad_command_lines(string line)
        => Assert.Throws<InstallerUsageException>(() => InstallerOptions.Parse(line.Split(' ')));

    /// <summary>
    /// The mode is read case-insensitively, and a word after help is accepted.
    /// </summary>
    [Theory]
    [InlineData("help plan", "Help", null, null, null)]
    [InlineData("PLAN --data-root /d", "Plan", "/d", null, null)]
    [InlineData("prepare --service-name Svc", "Prepare", null, null, "Svc")]
    [InlineData("initialize --confirm-database Db", "Initialize", null, "Db", null)]
    public void Parse_reads_mode_and_options(string line, string mode, string? dataRoot, string? database, string? service)
        => Assert.Equal(new InstallerOptions(Enum.Parse<InstallerMode>(mode), dataRoot, database, service), InstallerOptions.Parse(line.Split(' ')));

    /// <summary>
    /// Loads the policy shipped beside the test binaries and expects verification to return the
    /// path of an existing bundle.
    /// </summary>
    [Fact]
    public void Shipped_policy_and_bundle_beside_the_program_verify()
        => Assert.True(File.Exists(InstallerReleasePolicy.Load(AppContext.BaseDirectory).VerifyLocalMigrationBundle(AppContext.BaseDirectory)));

    [Theory]
    [InlineData("bundle.zip")]
    [InlineData("sub/bundle.zip")]
    public void Policy_refuses_a_changed_bundle_or_a_path_in_its_name(string bundleFile)
    {
        // The first row leaves a bundle whose content does not verify against the policy, and the
        // second puts a directory in the bundle file name; both must throw.
        File.WriteAllText(Path.Combine(_root, "bundle.zip"), "changed");
        File.WriteAllText(Path.Combine(_root, "cyrilia-release-policy.json"),
            $$"""{"Version":"1.0.0","MinProductSchema":31,"TargetProductSchema":31,"MigrationBundleFile":"{{bundleFile}}","MigrationBundleSha256":"{{new string('0', 64)}}"}""");

        Assert.Throws<InvalidOperationException>(() => InstallerReleasePolicy.Load(_root).VerifyLocalMigrationBundle(_root));
    }
}
