/*
 * Lists the published exchange rates for operators and applies imports, edits, enable switches and
 * deletes. Each change runs as one SQL batch that writes a dbo.OperatorAuditEvent row only when
 * the change really happens. Edits, toggles and deletes go through ChangeAsync, which appends a
 * row-count check and the audit insert to the caller's statement and returns a status number for
 * Outcome to map. Imports return the new identity instead. Callers pass back the RowVer they read,
 * so a row changed since then is not overwritten.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Operator edits of dbo.PublishedExchangeRate. Changes check the row version and write an audit row
/// in the same batch; a stale or missing row gives CONCURRENCY_CONFLICT, a repeated name
/// RATE_ALREADY_EXISTS.
/// </summary>
public sealed class PublishedExchangeRateManagementStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect)
    : IPublishedExchangeRateManagementStore
{
    /// <summary>
    /// Rows come in display order, with the id breaking ties. RowVer is returned so that a later
    /// update, toggle or delete can prove it saw the current row.
    /// </summary>
    public async Task<IReadOnlyList<PublishedExchangeRateItem>> ReadAsync(CancellationToken ct) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT PublishedExchangeRateId, CurrencyName, BuyPrice, SellPrice, IsEnabled, DisplayOrder, RowVer
FROM dbo.PublishedExchangeRate ORDER BY DisplayOrder, PublishedExchangeRateId;
""", r => new PublishedExchangeRateItem(r.Long("PublishedExchangeRateId")!.Value, r.Str("CurrencyName")!, r.Dec("BuyPrice"),
            r.Dec("SellPrice"), r.Bool("IsEnabled"), r.Int("DisplayOrder")!.Value, r.Bytes("RowVer")!), ct).ConfigureAwait(false);

    public async Task<PublishedExchangeRateMutation> ImportAsync(ImportPublishedExchangeRate rate, string operatorName, CancellationToken ct)
    {
        // Validation runs before any connection is opened, so invalid input never reaches the
        // database.
        rate.Validate();
        // The locks taken by the existence check hold for the batch, and the insert takes the next
        // display order. With existing orders 1 to 5 the new rate gets 6; on an empty table ISNULL
        // turns the missing maximum into 0, so it gets 1. The early RETURN ends the batch before
        // the insert and the audit row.
        var id = await StoreSql.ScalarAsync(connectionFactory, dialect, """
IF EXISTS (SELECT 1 FROM dbo.PublishedExchangeRate WITH (UPDLOCK, HOLDLOCK) WHERE CurrencyName = @Name) BEGIN SELECT CAST(0 AS bigint); RETURN; END;
INSERT dbo.PublishedExchangeRate(CurrencyName, BuyPrice, SellPrice, IsEnabled, DisplayOrder, UpdatedUtc)
SELECT @Name, @Buy, @Sell, 1, ISNULL(MAX(DisplayOrder), 0) + 1, SYSUTCDATETIME() FROM dbo.PublishedExchangeRate WITH (UPDLOCK, HOLDLOCK);
DECLARE @Id bigint = SCOPE_IDENTITY();
INSERT dbo.OperatorAuditEvent(EventType, EntityType, EntityId, OperatorName) VALUES(N'PublishedRateImported', N'PublishedExchangeRate', CONVERT(nvarchar(100), @Id), @Operator);
SELECT @Id;
""", ct, ("Name", DbType.String, rate.CurrencyName), ("Buy", DbType.Decimal, rate.BuyPrice), ("Sell", DbType.Decimal, rate.SellPrice),
            ("Operator", DbType.String, operatorName)).ConfigureAwait(false);
        // Identities start at 1, so 0 marks a name that is already taken.
        return Convert.ToInt64(id) is > 0 and var newId ? new(true, newId) : new(false, null, "RATE_ALREADY_EXISTS");
    }

    public Task<PublishedExchangeRateMutation> UpdateAsync(long id, byte[] rowVersion, ImportPublishedExchangeRate rate, string operatorName, CancellationToken ct)
    {
        rate.Validate();
        // When another rate already has the name, the batch selects 2, and RETURN skips both the
        // update and the audit part that ChangeAsync appends. A stale RowVer or an unknown id
        // leaves the update with no rows, and the appended check then selects 0.
        return ChangeAsync(id, rowVersion, operatorName, "PublishedRateUpdated", """
IF EXISTS (SELECT 1 FROM dbo.PublishedExchangeRate WITH (UPDLOCK, HOLDLOCK) WHERE CurrencyName = @Name AND PublishedExchangeRateId <> @Id) BEGIN SELECT 2; RETURN; END;
UPDATE dbo.PublishedExchangeRate SET CurrencyName = @Name, BuyPrice = @Buy, SellPrice = @Sell, UpdatedUtc = SYSUTCDATETIME() WHERE PublishedExchangeRateId = @Id AND RowVer = @RowVer;
""", ct, ("Name", DbType.String, rate.CurrencyName), ("Buy", DbType.Decimal, rate.BuyPrice), ("Sell", DbType.Decimal, rate.SellPrice));
    }

    /// <summary>
    /// There is no name check here, so a missing or stale row is the only failure and is reported
    /// as a concurrency conflict. The event type records which way the switch went.
    /// </summary>
    public Task<PublishedExchangeRateMutation> SetEnabledAsync(long id, byte[] rowVersion, bool enabled, string operatorName, CancellationToken ct) =>
        ChangeAsync(id, rowVersion, operatorName, enabled ? "PublishedRateEnabled" : "PublishedRateDisabled",
            "UPDATE dbo.PublishedExchangeRate SET IsEnabled = @Enabled, UpdatedUtc = SYSUTCDATETIME() WHERE PublishedExchangeRateId = @Id AND RowVer = @RowVer;",
            ct, ("Enabled", DbType.Boolean, enabled));

    /// <summary>
    /// The audit row is written after the delete and still records the removed id as EntityId.
    /// </summary>
    public Task<PublishedExchangeRateMutation> DeleteAsync(long id, byte[] rowVersion, string operatorName, CancellationToken ct) =>
        ChangeAsync(id, rowVersion, operatorName, "PublishedRateDeleted",
            "DELETE dbo.PublishedExchangeRate WHERE PublishedExchangeRateId = @Id AND RowVer = @RowVer;", ct);

    private async Task<PublishedExchangeRateMutation> ChangeAsync(long id, byte[] rowVersion, string operatorName, string eventType, string sql,
        CancellationToken ct, params (string, DbType, object?)[] extra)
    {
        // The appended text starts on a new line and tests @@ROWCOUNT right after the caller's
        // last statement, so that statement must be the update or delete. Zero rows selects 0 and
        // skips the audit insert; otherwise the audit row is written and 1 is selected.
        var changed = await StoreSql.ScalarAsync(connectionFactory, dialect, sql + """

IF @@ROWCOUNT = 0 BEGIN SELECT 0; RETURN; END;
INSERT dbo.OperatorAuditEvent(EventType, EntityType, EntityId, OperatorName) VALUES(@Event, N'PublishedExchangeRate', CONVERT(nvarchar(100), @Id), @Operator);
SELECT 1;
""", ct, [("Id", DbType.Int64, id), ("RowVer", DbType.Binary, rowVersion), ("Event", DbType.String, eventType),
            ("Operator", DbType.String, operatorName), .. extra]).ConfigureAwait(false);
        // Convert.ToInt32 turns the scalar into the status number that Outcome reads. For example,
        // 0 becomes CONCURRENCY_CONFLICT, with the id kept in the result.
        return Outcome(Convert.ToInt32(changed), id);
    }

    /// <summary>
    /// 1 is a change made, 2 a name another rate already has; anything else a stale or missing row.
    /// </summary>
    internal static PublishedExchangeRateMutation Outcome(int result, long id) => result switch
    {
        1 => new(true, id),
        2 => new(false, id, "RATE_ALREADY_EXISTS"),
        _ => new(false, id, "CONCURRENCY_CONFLICT"),
    };
}
