using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.SqlClient;

namespace Cyrilia.WhatsApp.Migration;

internal sealed record MigrationOptions(
    string Command,
    string LegacyConnectionString,
    string ProductConnectionString,
    string ReportPath,
    string DefaultCountryCallingCode)
{
    /// <summary>
    /// Expects a command followed by "--name value" pairs. A token without "--", or a name with no
    /// value after it, is rejected. A repeated name keeps its last value, and names match
    /// case-insensitively.
    /// </summary>
    public static MigrationOptions Parse(string[] args)
    {
        if (args.Length == 0 || IsHelp(args[0])) throw new MigrationUsageException();
        // The command is trimmed and case-insensitive.
        var command = args[0].Trim().ToLowerInvariant();
        if (command is not ("plan" or "apply")) throw new MigrationUsageException($"Unknown command '{args[0]}'.");
        var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        for (var i=1;i<args.Length;i++)
        {
            var name = args[i];
            if (!name.StartsWith("--", StringComparison.Ordinal) || i+1>=args.Length) throw new MigrationUsageException($"Invalid argument '{name}'.");
            values[name.Substring(2)] = args[++i];
        }
        var legacy = Read(values,"legacy","CYRILIA_LEGACY_DB");
        var product = Read(values,"product","CYRILIA_PRODUCT_DB");
        // A relative report path resolves against the current directory at parse time.
        var report = values.TryGetValue("report", out var path) ? Path.GetFullPath(path) : Path.GetFullPath("cyrilia-legacy-migration-plan.json");
        // Used only when --country-code is absent.
        var code = values.TryGetValue("country-code", out var value) ? value.Trim() : "+967";
        // Runs for both commands, so neither plan nor apply starts with one database on both
        // sides.
        ValidateDistinctDatabases(legacy, product);
        return new(command, legacy, product, report, code);
    }

    /// <summary>
    /// Only the server and database name count, after trimming and upper-casing. Credentials and
    /// other settings are ignored, so strings that differ only in login still match.
    /// </summary>
    public static string DatabaseFingerprint(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        return Hashing.Sha256(builder.DataSource.Trim().ToUpperInvariant() + "|" + builder.InitialCatalog.Trim().ToUpperInvariant());
    }

    private static void ValidateDistinctDatabases(string legacy, string product)
    {
        if (DatabaseFingerprint(legacy).Equals(DatabaseFingerprint(product), StringComparison.Ordinal))
            throw new MigrationUsageException("Legacy DB and Product DB resolve to the same server/database. Migration is refused.");
    }
    private static string Read(IReadOnlyDictionary<string,string> values, string argument, string environmentVariable)
    {
        // A blank command-line value falls back to the environment variable.
        if (values.TryGetValue(argument, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
        var fromEnv = Environment.GetEnvironmentVariable(environmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim();
        throw new MigrationUsageException($"Missing --{argument}; alternatively set {environmentVariable}.");
    }
    private static bool IsHelp(string value) => value is "-h" or "--help" or "help" or "/?";
}

internal sealed class MigrationUsageException(string? message = null) : Exception(message)
{
    public static string Help => """
Cyrilia legacy migration (source is read-only)

  plan  --legacy <connection> --product <connection> [--report <json>] [--country-code +967]
  apply --legacy <connection> --product <connection> --report <existing-plan.json> [--country-code +967]

Connection strings may instead come from CYRILIA_LEGACY_DB and CYRILIA_PRODUCT_DB.
Run plan first. Apply reloads the Legacy source and refuses execution if the reviewed plan hash changed.
Passwords, provider tokens, provider sessions and sent-message history are never imported.
""";
}
