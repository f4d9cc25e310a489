/*
 * Checks that the shipped product-schema migration bundle agrees with its release policy and with
 * the SQL scripts beside it, and that it holds what the stores and the auto-reply handlers rely
 * on. Every test reads a zip through ReadBundle, which maps each entry name to its text, and
 * resolves files from Root. Root is found once, when the class loads, by walking up from the test
 * output folder to the solution folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Schema;

public class ProductSchemaBundleTests
{
    /// <summary>
    /// Computed once per test run, so every test shares the same repository root and schema folder.
    /// </summary>
    private static readonly string Root = FindRoot();
    private static readonly string SchemaDir = Path.Combine(Root, "008_CyriliaWhatsAppInfrastructureSql", "Schema");

    [Fact]
    public void Bundle_matches_its_policy_and_the_sql_scripts()
    {
        var policyText = File.ReadAllText(Path.Combine(SchemaDir, "cyrilia-release-policy.json"));
        using var policy = JsonDocument.Parse(policyText);
        // The policy names the bundle file, so renaming the zip only needs the policy updated.
        var bundle = Path.Combine(SchemaDir, policy.RootElement.GetProperty("MigrationBundleFile").GetString()!);
        // Convert.ToHexString yields upper-case hex, so the comparison ignores case and the policy
        // may store the hash in lower case.
        Assert.Equal(policy.RootElement.GetProperty("MigrationBundleSha256").GetString(),
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(bundle))), ignoreCase: true);
        // The worker's embedded policy must be text-identical to the schema folder's copy,
        // whitespace and line endings included.
        Assert.Equal(policyText, File.ReadAllText(Path.Combine(Root, "012_Cyrilia", "src", "Cyrilia", "WhatsApp", "Worker", "ProductSchemaPolicy.json")));
        var scripts = Directory.GetFiles(SchemaDir, "*.sql").ToDictionary(f => Path.GetFileName(f), File.ReadAllText);
        var entries = ReadBundle(bundle);
        // Sorted key/value pairs must match one for one: the zip holds exactly the folder's .sql
        // files, under bare file names and with identical text, and nothing else.
        Assert.Equal(scripts.OrderBy(x => x.Key), entries.OrderBy(x => x.Key));
    }

    [Fact]
    public void Bundle_creates_every_dbo_object_the_stores_name()
    {
        var scripts = string.Join("\n", ReadBundle(Path.Combine(SchemaDir, "cyrilia-product-schema-31.zip")).Values);
        // Only plain CREATE TABLE, VIEW or PROCEDURE statements with an explicit dbo. prefix count
        // as created, so a CREATE OR ALTER form would not be seen.
        var created = Regex.Matches(scripts, @"CREATE (?:TABLE|VIEW|PROCEDURE) dbo\.(\w+)").Select(m => m.Groups[1].Value).ToHashSet();
        // tbl* names belong to the accounting (Exchange) database; stores only quote them as values.
        var named = Directory.GetFiles(Path.Combine(Root, "008_CyriliaWhatsAppInfrastructureSql", "src"), "*.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bdbo\.(\w+)").Select(m => m.Groups[1].Value))
            .Where(n => !n.StartsWith("tbl", StringComparison.Ordinal)).ToHashSet();
        // Every non-tbl dbo name quoted in the infrastructure sources must be created somewhere in
        // the bundle.
        Assert.Empty(named.Except(created));
    }

    [Fact]
    public void Bundle_seeds_the_routed_auto_reply_commands_and_turns_the_scheduler_on()
    {
        var scripts = string.Join("\n", ReadBundle(Path.Combine(SchemaDir, "cyrilia-product-schema-31.zip")).Values);
        // Takes the first INSERT into dbo.AutoReplyCommand, up to its first semicolon, so all
        // seeded commands must sit in that one statement.
        var insert = Regex.Match(scripts, @"INSERT dbo\.AutoReplyCommand\([^;]+;").Value;
        // Each row tuple gives the command name and a single-digit handler kind. ToDictionary
        // throws if a name is seeded twice.
        var commands = Regex.Matches(insert, @"\(N'([\w.]+)', N'[^']+', (\d), SYSUTCDATETIME\(\)\)")
            .ToDictionary(m => m.Groups[1].Value, m => (AutoReplyHandlerKind)byte.Parse(m.Groups[2].Value));
        Assert.Equal(AutoReplyHandlerKind.System, commands["System.Menu"]);
        Assert.Empty(new[] { "Account.Balance", "Account.BalanceConfirmation", "Account.LastTransaction", "Currency.ExchangeRates",
            "Transfer.LastIncoming", "Transfer.LastOutgoing", "Notification.Activate" }.Except(commands.Keys));
        // Every seeded command reaches a handler, so none of its requests is dead-lettered as unknown.
        Assert.All(commands, c => Assert.NotNull(ProcessAutoReplyRequestsUseCase.HandlerFor(new ClaimedAutoReplyRequest(1, 1, 1, c.Key, c.Value,
            "", null, "", "", 0, Guid.NewGuid(), IncomingConversationType.Private, "", "", "", "", ""))));
        // The scheduler setting must appear with exactly this spacing and value.
        Assert.Contains("(N'Scheduler.IsEnabled', N'true', SYSUTCDATETIME())", scripts);
    }

    private static Dictionary<string, string> ReadBundle(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Keys are full entry names, so an entry inside a folder keeps its path and would not
        // match a bare script name.
        return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    private static string FindRoot()
    {
        // Starts at the test binaries' folder and climbs until a folder holds
        // Cyrilia.WhatsApp.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Cyrilia.WhatsApp.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
