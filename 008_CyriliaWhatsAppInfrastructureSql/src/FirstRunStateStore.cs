/*
 * Decides whether the first-run wizard is still needed by reading dbo.ProductSetting, and records
 * a skipped legacy import. RequiresWizardAsync reads one key on its own connection.
 * MarkSkippedAsync upserts two keys in one serializable transaction and logs only after the commit
 * succeeds.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Ports;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// The first-run wizard is needed until dbo.ProductSetting holds FirstRun.Completed = true, which
/// the legacy migration writes when it commits, and MarkSkippedAsync writes when the import is
/// skipped.
/// </summary>
public sealed class FirstRunStateStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
    ILogger<FirstRunStateStore>? logger = null)
{
    /// <summary>
    /// With no logger supplied, messages go to the no-op NullLogger.
    /// </summary>
    private readonly ILogger _logger = logger ?? NullLogger<FirstRunStateStore>.Instance;

    public async Task<bool> RequiresWizardAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = TemplateSql.Command(connection, null, dialect,
            "SELECT SettingValue FROM dbo.ProductSetting WHERE SettingKey = @Key;", ("Key", DbType.String, "FirstRun.Completed"));
        // A missing row or a NULL value never equals "true", so the wizard is required; "TRUE" or
        // "True" count as completed because case is ignored.
        return !string.Equals(Convert.ToString(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)), "true",
            StringComparison.OrdinalIgnoreCase);
    }

    public async Task MarkSkippedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both keys commit together: if either command throws, the transaction is disposed without
        // commit and neither key changes.
        await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        foreach (var (key, value) in new[] { ("FirstRun.LegacyMigrationState", "Skipped"), ("FirstRun.Completed", "true") })
        {
            // Update first, then insert when @@ROWCOUNT is 0, so an existing key is overwritten
            // and a missing key is created rather than duplicated.
            await using var command = TemplateSql.Command(connection, transaction, dialect, """
UPDATE dbo.ProductSetting SET SettingValue = @Value, UpdatedUtc = SYSUTCDATETIME() WHERE SettingKey = @Key;
IF @@ROWCOUNT = 0 INSERT dbo.ProductSetting(SettingKey, SettingValue, UpdatedUtc) VALUES (@Key, @Value, SYSUTCDATETIME());
""", ("Value", DbType.String, value), ("Key", DbType.String, key));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Reached only after a successful commit.
        _logger.LogInformation("First-run legacy import was skipped.");
    }
}
