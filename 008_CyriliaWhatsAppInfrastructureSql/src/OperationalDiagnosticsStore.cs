/*
 * Gathers operator diagnostics from the SQL Server product database and from process environment
 * variables. ReadDashboardAsync opens one connection and runs its queries one after another on it:
 * scalar counts over outbound messages, delivery attempts, unreviewed attention rows and enabled
 * accounts and groups, then an hourly series and the newest diagnostic events. It combines these
 * into a DashboardSnapshot. ReadSettingsAsync reads driver, provider, update and feature-flag
 * settings from the environment and adds the schema version from the database.
 */
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class OperationalDiagnosticsStore : IOperationalDiagnosticsStore
{
    private readonly ISqlConnectionFactory _factory;
    public OperationalDiagnosticsStore(ISqlConnectionFactory factory) { _factory = factory; }
    public async Task<DashboardSnapshot> ReadDashboardAsync(CancellationToken ct)
    {
        using var c = await _factory.OpenAsync(ct);
        // This start time comes from the application's clock, while every query below computes its
        // own eight-hour window from the database server's clock.
        var shiftStart = DateTime.UtcNow.AddHours(-8);
        // ISNULL makes an empty version table report schema 0.
        var schema = await ScalarLong(c, "SELECT ISNULL(MAX(VersionNo),0) FROM dbo.ProductSchemaVersion;", ct);
        var sent = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State=4 AND SentUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        // Pending includes state 9, so the awaiting count on a later line is a subset of it;
        // likewise dead includes state 10, so attention is a subset of dead.
        var pending = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State IN(0,1,2,3,9) AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var retry = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State=5 AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var failed = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State=6 AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var dead = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State IN(7,10) AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var awaiting = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State=9 AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var attention = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State=10 AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        // The join counts one per unreviewed attention row, so a message with two such rows counts
        // twice.
        var openFailed = await ScalarLong(c, @"SELECT COUNT_BIG(*) FROM dbo.OutboundMessageAttention a JOIN dbo.OutboundMessage m ON m.OutboundMessageId=a.OutboundMessageId WHERE a.IsReviewed=0 AND m.State=6 AND m.StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var openDeadLetter = await ScalarLong(c, @"SELECT COUNT_BIG(*) FROM dbo.OutboundMessageAttention a JOIN dbo.OutboundMessage m ON m.OutboundMessageId=a.OutboundMessageId WHERE a.IsReviewed=0 AND m.State IN(7,10) AND m.StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var attempts = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.DeliveryAttempt WHERE StartedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        // This is the success-rate denominator. For PayloadKind 0 every delivery attempt counts.
        // For PayloadKind 1 each message in state 4, 6 or 7 counts once, and a message in state 10
        // counts only if it has a template request in phase 3.
        var measuredOutcomes = await ScalarLong(c, @"SELECT (SELECT COUNT_BIG(*) FROM dbo.DeliveryAttempt a JOIN dbo.OutboundMessage m ON m.OutboundMessageId=a.OutboundMessageId
    WHERE m.PayloadKind=0 AND a.StartedUtc>DATEADD(hour,-8,SYSUTCDATETIME()))
  +(SELECT COUNT_BIG(*) FROM dbo.OutboundMessage m WHERE m.PayloadKind=1 AND m.StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME())
    AND (m.State IN(4,6,7) OR (m.State=10 AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=m.OutboundMessageId AND t.Phase=3))));", ct);
        // This is the numerator: kind-0 attempts with ResultClass 0, plus kind-1 messages sent in
        // the window. For example, 6 of 8 kind-0 attempts succeeding, plus 2 sent and 2 failed
        // kind-1 messages, gives 8 over 12.
        var successAttempts = await ScalarLong(c, @"SELECT (SELECT COUNT_BIG(*) FROM dbo.DeliveryAttempt a JOIN dbo.OutboundMessage m ON m.OutboundMessageId=a.OutboundMessageId
    WHERE m.PayloadKind=0 AND a.StartedUtc>DATEADD(hour,-8,SYSUTCDATETIME()) AND a.ResultClass=0)
  +(SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE PayloadKind=1 AND State=4 AND SentUtc>DATEADD(hour,-8,SYSUTCDATETIME()));", ct);
        var accounts = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.NotificationAccount WHERE IsEnabled=1;", ct);
        var groups = await ScalarLong(c, "SELECT COUNT_BIG(*) FROM dbo.WhatsAppGroup WHERE IsEnabled=1;", ct);
        // The oldest open item also includes retry state 5. It is null when nothing matches,
        // because MIN returns NULL and ScalarDate maps that to null.
        var oldest = await ScalarDate(c, "SELECT MIN(StateChangedUtc) FROM dbo.OutboundMessage WHERE State IN(0,1,2,3,5,9) AND StateChangedUtc>DATEADD(hour,-8,SYSUTCDATETIME());", ct);
        var hours = new List<HourlyMessageMetric>();
        // Each message can add up to three events (created, sent, failed), each placed in the hour
        // of its own timestamp. DATEADD(hour, DATEDIFF(hour,0,x),0) truncates to the hour, so
        // 10:42 falls in 10:00. Hours with no events produce no row.
        using (var cmd = c.CreateCommand()) { cmd.CommandText = @"DECLARE @FromUtc datetime2(3)=DATEADD(hour,-8,SYSUTCDATETIME());
;WITH Events AS(
    SELECT CreatedUtc EventUtc,CAST(1 AS bigint) CreatedCount,CAST(0 AS bigint) SentCount,CAST(0 AS bigint) FailedCount
    FROM dbo.OutboundMessage WHERE CreatedUtc>@FromUtc
    UNION ALL
    SELECT SentUtc,0,1,0 FROM dbo.OutboundMessage WHERE State=4 AND SentUtc>@FromUtc
    UNION ALL
    SELECT StateChangedUtc,0,0,1 FROM dbo.OutboundMessage WHERE State IN(6,7,10) AND StateChangedUtc>@FromUtc
)
SELECT DATEADD(hour,DATEDIFF(hour,0,EventUtc),0) HourUtc,
       SUM(CreatedCount) CreatedCount,SUM(SentCount) SentCount,SUM(FailedCount) FailedCount
FROM Events
GROUP BY DATEADD(hour,DATEDIFF(hour,0,EventUtc),0)
ORDER BY HourUtc;"; using var r = await cmd.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) hours.Add(new(Convert.ToDateTime(r["HourUtc"]), Convert.ToInt64(r["CreatedCount"]), Convert.ToInt64(r["SentCount"]), Convert.ToInt64(r["FailedCount"]))); }
        var diagnostics = new List<DiagnosticEventItem>();
        // This takes the 20 highest ids in the window, newest first. A null EventName becomes an
        // empty string, while a null DetailText stays null.
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT TOP(20) DiagnosticEventId,EventName,Severity,DetailText,CreatedUtc FROM dbo.DiagnosticEvent WHERE CreatedUtc>DATEADD(hour,-8,SYSUTCDATETIME()) ORDER BY DiagnosticEventId DESC;"; using var r = await cmd.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) diagnostics.Add(new(Convert.ToInt64(r["DiagnosticEventId"]), Convert.ToString(r["EventName"]) ?? "", Convert.ToByte(r["Severity"]), r["DetailText"] is DBNull ? null : Convert.ToString(r["DetailText"]), Convert.ToDateTime(r["CreatedUtc"]))); }
        // With no measured outcomes the rate is 100 rather than a division by zero. The 8-over-12
        // example gives 66.67.
        var rate = measuredOutcomes == 0 ? 100m : Math.Round((decimal)successAttempts * 100m / (decimal)measuredOutcomes, 2);
        // The arguments are positional and must follow the DashboardSnapshot constructor's order.
        // Schema and attempts are narrowed to int.
        return new((int)schema, sent, pending, retry, failed, dead, rate, (int)attempts, accounts, groups, shiftStart, oldest, hours, diagnostics, awaiting, attention, openFailed, openDeadLetter);
    }
    public async Task<SettingsDiagnosticsSnapshot> ReadSettingsAsync(CancellationToken ct)
    {
        // When unset, the driver defaults to SqlClient and the provider mode to Fake.
        var sql = (Environment.GetEnvironmentVariable("CYRILIA_SQL_DRIVER") ?? "SqlClient").Trim();
        var provider = (Environment.GetEnvironmentVariable("CYRILIA_PROVIDER_MODE") ?? "Fake").Trim();
        var updateSource = Environment.GetEnvironmentVariable("CYRILIA_UPDATE_URL")?.Trim();
        // The trimmed value, which may be null, is passed through UpdateSourceDefaults.Resolve.
        updateSource = UpdateSourceDefaults.Resolve(updateSource);
        using var c = await _factory.OpenAsync(ct);
        var schema = (int)await ScalarLong(c, "SELECT ISNULL(MAX(VersionNo),0) FROM dbo.ProductSchemaVersion;", ct);
        // Update checks and the daily entries scan default to on; the other flags default to off.
        var updatesEnabled = Flag("CYRILIA_UPDATE_ENABLED", true);
        return new(schema, sql, provider, Flag("CYRILIA_ENABLE_TRANSFER_GENERATION"), Flag("CYRILIA_ENABLE_PROVIDER_LIVE_CONNECTION"), Flag("CYRILIA_ENABLE_TRANSFER_LIVE_SEND"), Flag("CYRILIA_ENABLE_DAILY_ENTRIES_SCAN", true), Flag("CYRILIA_ENABLE_TRANSFER_SHADOW_SCAN"), updateSource, updatesEnabled, Environment.GetEnvironmentVariable("CYRILIA_WORKER_SERVICE_NAME") ?? "Cyrilia.WhatsApp.Worker");
    }
    /// <summary>
    /// An unset or whitespace-only variable yields the fallback. Otherwise only true, 1, yes or on,
    /// in any letter case, read as true. The value is not trimmed, so " true" or "2" reads as
    /// false.
    /// </summary>
    private static bool Flag(string n, bool fallback = false) { var v = Environment.GetEnvironmentVariable(n); return string.IsNullOrWhiteSpace(v) ? fallback : string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "YES", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "ON", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Every query passed here returns a non-null number through COUNT_BIG or ISNULL, which
    /// Convert.ToInt64 then widens to long.
    /// </summary>
    private static async Task<long> ScalarLong(System.Data.Common.DbConnection c, string sql, CancellationToken ct) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)); }
    /// <summary>
    /// This checks for both a null result and DBNull, since either can mean no value.
    /// </summary>
    private static async Task<DateTime?> ScalarDate(System.Data.Common.DbConnection c, string sql, CancellationToken ct) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; var v = await cmd.ExecuteScalarAsync(ct); return v is null or DBNull ? null : Convert.ToDateTime(v); }
}
