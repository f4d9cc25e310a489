/*
 * Applies the migration scripts from a zip bundle once the database is confirmed to be at the
 * schema version the caller expects. ExecuteBundleAsync reads the version through
 * ProductSchemaStateProvider and gets ascending per-version script groups from ReadScripts. It
 * runs each group on a new connection and transaction, then returns the versions read before and
 * after, so a caller can see how far a failed run got.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Runs a migration bundle: a zip of .sql scripts named NNNN_*.sql, where NNNN is the schema
/// version the script belongs to. Each script is one batch. The scripts of every version above the
/// current one and up to the target run in name order, one transaction per version, which ends by
/// recording that version in dbo.ProductSchemaVersion.
/// </summary>
public sealed class ProductMigrationRunner(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
    ILogger<ProductMigrationRunner>? logger = null) : IProductMigrationRunner
{
    private readonly ILogger _logger = logger ?? NullLogger<ProductMigrationRunner>.Instance;

    public async Task<(int, int)> ExecuteBundleAsync(string migrationBundlePath, int expectedCurrentSchema, int targetSchema,
        CancellationToken cancellationToken)
    {
        var schemaProvider = new ProductSchemaStateProvider(factory);
        // Nothing runs unless the database is at expectedCurrentSchema: expecting 3 but finding 4
        // throws before the bundle is opened.
        int before = (await schemaProvider.ReadAsync(cancellationToken).ConfigureAwait(false)).CurrentVersion;
        if (before != expectedCurrentSchema)
            throw new InvalidOperationException($"Product DB schema is {before}; the migration expected {expectedCurrentSchema}.");
        foreach (var version in ReadScripts(migrationBundlePath, before, targetSchema))
        {
            // Each version gets its own connection and transaction. If version 5 fails, versions
            // up to 4 stay committed, and version 5's uncommitted transaction is rolled back on
            // disposal.
            await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            foreach (var (name, sql) in version.Scripts)
            {
                _logger.LogInformation("Product DB migration script {Script} started.", name);
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Timeout 0 removes the command time limit, so a long-running script is not cut
                // off.
                command.CommandTimeout = 0;
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The version row is written in the same transaction as its scripts, so it exists only
            // when all of them committed. IF NOT EXISTS keeps a rerun from inserting a second row
            // for the same version.
            await using (var record = TemplateSql.Command(connection, transaction, dialect,
                "IF NOT EXISTS (SELECT 1 FROM dbo.ProductSchemaVersion WHERE VersionNo = @Version)\r\n    INSERT dbo.ProductSchemaVersion(VersionNo) VALUES (@Version);",
                ("Version", DbType.Int32, version.Version)))
                await record.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Product DB schema {Version} applied.", version.Version);
        }
        // The version is read again after the loop; when the bundle holds no scripts in range,
        // before and after are equal.
        return (before, (await schemaProvider.ReadAsync(cancellationToken).ConfigureAwait(false)).CurrentVersion);
    }

    /// <summary>
    /// Groups the bundle's scripts by version, keeping only versions in (current, target].
    /// </summary>
    internal static IReadOnlyList<(int Version, IReadOnlyList<(string Name, string Sql)> Scripts)> ReadScripts(string bundlePath, int current, int target)
    {
        // The archive is read completely and disposed before any SQL runs; entries are matched on
        // entry.Name, the file name without its folder.
        using var archive = ZipFile.OpenRead(bundlePath);
        var scripts = new List<(int Version, string Name, string Sql)>();
        foreach (var entry in archive.Entries)
        {
            // For example, "0007_add_index.sql" gives version 7, while "7_x.sql" and "0007-x.sql"
            // fail the pattern and are skipped. Case is ignored, so ".SQL" also matches.
            var match = Regex.Match(entry.Name, @"^(\d{4})_.*\.sql$", RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            int version = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // With current 5 and target 7, versions 6 and 7 are kept, and 5 and 8 are dropped.
            if (version <= current || version > target) continue;
            using var reader = new StreamReader(entry.Open());
            scripts.Add((version, entry.Name, reader.ReadToEnd()));
        }
        // Sorting names ordinally before grouping fixes the run order within a version, because
        // GroupBy keeps element order; the outer sort then puts versions in ascending order.
        return scripts.OrderBy(script => script.Name, StringComparer.Ordinal)
            .GroupBy(script => script.Version)
            .Select(group => (group.Key, (IReadOnlyList<(string, string)>)group.Select(script => (script.Name, script.Sql)).ToList()))
            .OrderBy(group => group.Key).ToList();
    }
}
