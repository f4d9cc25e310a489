/*
 * Applies a checked migration plan of legacy entities to the Product database in a single
 * serializable transaction. ValidateProductAsync checks the schema version on its own connection.
 * ApplyAsync refuses a plan that fails its guards, then takes an application lock and records a
 * run row. It walks the planned entities in dependency order and, per entity, compares the stored
 * source hash, upserts the target row and records the mapping. Finally it stores the plan issues
 * and the first-run settings, completes the run with a JSON summary and commits. Every statement
 * shares the same connection and transaction through the Command helper, so any failure rolls back
 * everything written, including the run row.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
namespace Cyrilia.WhatsApp.Migration;

internal sealed class LegacyMigrationApplier
{
/// <summary>
/// Opens its own short-lived connection and reads the highest recorded schema version. ISNULL turns
/// an empty version table into 0, so a database with no version rows fails the check just like one
/// below 31.
/// </summary>
public async Task ValidateProductAsync(string connectionString,
CancellationToken cancellationToken)
{
await using var c = new SqlConnection(connectionString);
await c.OpenAsync(cancellationToken).ConfigureAwait(false);
await using var command = c.CreateCommand();
command.CommandText =
"SELECT ISNULL(MAX(VersionNo),0) FROM dbo.ProductSchemaVersion;";
var version = Convert.ToInt32(
await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
if (version < 31)
{
throw new InvalidOperationException(
$"Legacy importer requires Product DB schema 31 or newer; " +
$"actual schema is {version}.");
}
}
/// <summary>
/// Three guards run before any connection is opened, so a refused plan touches nothing. After them,
/// every write happens inside one transaction that is committed only at the end. Returns the run
/// id, the changed and unchanged counts, and the number of issues with Severity 1.
/// </summary>
public async Task<MigrationApplyResult> ApplyAsync(LegacyMigrationPlan plan,
string connectionString, CancellationToken cancellationToken)
{
if (plan.HasBlockingIssues)
{
throw new InvalidOperationException("Plan contains blocking issues; apply is refused.");
}
// The stored PlanSha256 must equal a fresh LegacyMigrationPlan.ComputeHash of the same plan. Case
// is ignored, so upper- and lower-case hex digests compare equal.
if (!string.Equals(plan.PlanSha256, LegacyMigrationPlan.ComputeHash(plan),
StringComparison.OrdinalIgnoreCase))
{
throw new InvalidOperationException("Plan checksum is invalid; apply is refused.");
}
// The fingerprint is recomputed from the connection string, so a plan built against one database
// cannot be applied through a connection to another.
if (!string.Equals(plan.ProductDatabaseFingerprint,
MigrationOptions.DatabaseFingerprint(connectionString), StringComparison.OrdinalIgnoreCase))
{
throw new InvalidOperationException("Plan targets a different Product DB; apply is refused.");
}
await using var connection = new SqlConnection(connectionString);
await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
// Serializable isolation keeps the read-then-write upserts below consistent while the transaction
// is open.
await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
try
{
var runId = Guid.NewGuid();
var changed = 0;
var unchanged = 0;
// The lock must come first, so a second concurrent apply waits or fails before it writes its own
// run row.
await AcquireLockAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
await InsertRunAsync(connection, transaction, runId, plan, cancellationToken).ConfigureAwait(false);
// ApplyOrder puts each parent type before the types that look up its ids, so dependency lookups
// find map rows written earlier in this same transaction. Planned entities whose type is not in
// ApplyOrder are never visited.
foreach (var type in ApplyOrder)
{
foreach (var entity in plan.Entities.Where(x => x.EntityType == type))
{
cancellationToken.ThrowIfCancellationRequested();
var existing = await ReadMapAsync(connection, transaction, plan, entity,
cancellationToken).ConfigureAwait(false);
// An entity is skipped only when a map row exists for its fingerprint, type and key and the stored
// hash matches its SourceSha256. A changed hash or a missing map row both lead to an upsert. For
// example, re-applying an identical plan counts every entity as unchanged.
if (existing is not null &&
string.Equals(existing.Value.Hash, entity.SourceSha256, StringComparison.OrdinalIgnoreCase))
{
unchanged++;
continue;
}
var targetId = await UpsertAsync(connection, transaction, runId, plan, entity,
cancellationToken).ConfigureAwait(false);
// The map is written after the upsert so later dependents, and later runs, can resolve this legacy
// key to targetId.
await SaveMapAsync(connection, transaction, runId, plan, entity, targetId,
cancellationToken).ConfigureAwait(false);
changed++;
}
}
// Every issue in the plan is recorded against this run, not just warnings, because no severity
// filter is applied here.
foreach (var issue in plan.Issues)
{
await InsertIssueAsync(connection, transaction, runId, issue, cancellationToken)
.ConfigureAwait(false);
}
// Both first-run settings are written inside the transaction, so they only become visible if the
// whole apply commits.
await SetProductSettingAsync(connection, transaction,
"FirstRun.LegacyMigrationState", "Completed", cancellationToken).ConfigureAwait(false);
await SetProductSettingAsync(connection, transaction,
"FirstRun.Completed", "true", cancellationToken).ConfigureAwait(false);
// Inserted counts every entity that went through an upsert, whether the row was new or updated.
// Warnings are the issues with Severity 1.
var summary = JsonSerializer.Serialize(new
{
Inserted = changed,
Unchanged = unchanged,
Warnings = plan.Issues.Count(x => x.Severity == 1),
DeferredRows = plan.DeferredRowCounts
});
await CompleteRunAsync(connection, transaction, runId, summary,
cancellationToken).ConfigureAwait(false);
transaction.Commit();
return new MigrationApplyResult(runId, changed, unchanged,
plan.Issues.Count(x => x.Severity == 1));
}
catch
{
// Rollback errors are swallowed so that the original exception is the one rethrown to the caller.
try { transaction.Rollback(); } catch { }
throw;
}
}
/// <summary>
/// Dispatches on the entity type string to the matching upsert, each of which returns the target
/// table's id for the map. Only some upserts need the plan, for map lookups or the legacy
/// fingerprint, and only the setting archive needs the run id. An unknown type throws, which aborts
/// and rolls back the apply.
/// </summary>
static async Task<long> UpsertAsync(SqlConnection c, SqlTransaction tx, Guid runId,
LegacyMigrationPlan plan, PlannedEntity e, CancellationToken ct) => e.EntityType switch
{
"NotificationAccount" => await UpsertAccountAsync(c, tx, e, ct).ConfigureAwait(false),
"AccountPhone" => await UpsertPhoneAsync(c, tx, plan, e, ct).ConfigureAwait(false),
"AccountCollection" => await UpsertCollectionAsync(c, tx, e, ct).ConfigureAwait(false),
"AccountCollectionItem" => await UpsertCollectionItemAsync(c, tx, plan, e, ct).ConfigureAwait(false),
"WhatsAppGroup" => await UpsertGroupAsync(c, tx, e, ct).ConfigureAwait(false),
"AccountGroupLink" => await UpsertGroupLinkAsync(c, tx, e, ct).ConfigureAwait(false),
"GroupAutoReplyMember" => await UpsertGroupMemberAsync(c, tx, e, ct).ConfigureAwait(false),
"MessageTemplate" => await UpsertTemplateAsync(c, tx, e, ct).ConfigureAwait(false),
"AutoReplyCommand" => await UpsertAutoReplyAsync(c, tx, e, ct).ConfigureAwait(false),
"PublishedExchangeRate" => await UpsertRateAsync(c, tx, e, ct).ConfigureAwait(false),
"ScheduledJob" => await UpsertScheduleAsync(c, tx, e, ct).ConfigureAwait(false),
"LegacyDeviceRouteIntent" => await UpsertLegacyRouteIntentAsync(
c, tx, plan, e, ct).ConfigureAwait(false),
"LegacySettingArchive" => await UpsertSettingArchiveAsync(c, tx, runId, plan, e, ct).ConfigureAwait(false),
_ => throw new InvalidOperationException("Unsupported planned entity '" + e.EntityType + "'.")
};

/// <summary>
/// Matches on the fixed source identity and schema literals plus ExchangeAccountId as
/// SourceAccountKey. ExchangeAccountId is written only when the row is inserted, and the final
/// SELECT returns the id for both the update and insert paths.
/// </summary>
static Task<long> UpsertAccountAsync(SqlConnection c, SqlTransaction tx, PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx,
"""
UPDATE dbo.NotificationAccount
SET AccountNumber=@number,AccountName=@name,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME()
WHERE SourceIdentity=N'LEGACY-UNSCOPED'
  AND SourceSchema=N'dbo.tblAccounts'
  AND SourceAccountKey=@exchange;
IF @@ROWCOUNT=0
 INSERT dbo.NotificationAccount(
    SourceIdentity,SourceSchema,SourceAccountKey,ExchangeAccountId,
    AccountNumber,AccountName,IsEnabled,CreatedUtc,UpdatedUtc)
 VALUES(
    N'LEGACY-UNSCOPED',N'dbo.tblAccounts',@exchange,@exchange,
    @number,@name,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT NotificationAccountId
FROM dbo.NotificationAccount
WHERE SourceIdentity=N'LEGACY-UNSCOPED'
  AND SourceSchema=N'dbo.tblAccounts'
  AND SourceAccountKey=@exchange;
""", ct, P("@exchange", e.Data["ExchangeAccountId"]), P("@number", e.Data["AccountNumber"]),
P("@name", e.Data["AccountName"]), P("@enabled", Bool(e, "IsEnabled")));

static async Task<long> UpsertPhoneAsync(SqlConnection c, SqlTransaction tx,
LegacyMigrationPlan plan, PlannedEntity e, CancellationToken ct)
{
// Resolves the parent account through the LegacyEntityMap rows written earlier in this run or a
// previous one. An account missing from the map makes ScalarIdAsync throw.
var account = await TargetIdAsync(c, tx, plan, "NotificationAccount", e.Data["AccountLegacyKey"], ct).ConfigureAwait(false);
// Phones are matched per account on the normalized number, and IsEnabled is always set to true
// whatever the legacy data holds.
return await ScalarIdAsync(c, tx, """
UPDATE dbo.AccountPhone SET OriginalPhone=@original,IsPrimary=@primary,IsEnabled=@enabled
WHERE NotificationAccountId=@account AND NormalizedPhone=@normalized;
IF @@ROWCOUNT=0
 INSERT dbo.AccountPhone(NotificationAccountId,OriginalPhone,NormalizedPhone,IsPrimary,IsEnabled)
 VALUES(@account,@original,@normalized,@primary,@enabled);
SELECT AccountPhoneId FROM dbo.AccountPhone WHERE NotificationAccountId=@account AND NormalizedPhone=@normalized;
""", ct, P("@account", account), P("@original", e.Data["OriginalPhone"]),
P("@normalized", e.Data["NormalizedPhone"]), P("@primary", Bool(e, "IsPrimary")),
P("@enabled", true)).ConfigureAwait(false);
}

/// <summary>
/// Matched on CollectionCode. IsEnabled is always true, and a LegacyId that does not parse is
/// stored as NULL.
/// </summary>
static Task<long> UpsertCollectionAsync(SqlConnection c, SqlTransaction tx, PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx, """
UPDATE dbo.AccountCollection SET DisplayName=@name,IsEnabled=@enabled,LegacyId=@legacy,UpdatedUtc=SYSUTCDATETIME()
WHERE CollectionCode=@code;
IF @@ROWCOUNT=0
 INSERT dbo.AccountCollection(CollectionCode,DisplayName,IsEnabled,LegacyId,CreatedUtc,UpdatedUtc)
 VALUES(@code,@name,@enabled,@legacy,SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT AccountCollectionId FROM dbo.AccountCollection WHERE CollectionCode=@code;
""", ct, P("@code", e.Data["CollectionCode"]), P("@name", e.Data["DisplayName"]),
P("@enabled", true), P("@legacy", LongOrNull(e, "LegacyId")));

/// <summary>
/// Both ids come from the entity map, so the collection and account entities must already have been
/// applied.
/// </summary>
static async Task<long> UpsertCollectionItemAsync(SqlConnection c, SqlTransaction tx,
LegacyMigrationPlan plan, PlannedEntity e, CancellationToken ct)
{
var collection = await TargetIdAsync(c, tx, plan, "AccountCollection",
e.Data["CollectionLegacyKey"], ct).ConfigureAwait(false);
var account = await TargetIdAsync(c, tx, plan, "NotificationAccount",
e.Data["AccountLegacyKey"], ct).ConfigureAwait(false);
// Insert-only: an existing pair is left untouched and only its id is returned, since a link row
// has nothing else to update.
return await ScalarIdAsync(c, tx, """
IF NOT EXISTS(SELECT 1 FROM dbo.AccountCollectionItem WHERE AccountCollectionId=@collection AND NotificationAccountId=@account)
 INSERT dbo.AccountCollectionItem(AccountCollectionId,NotificationAccountId,CreatedUtc)
 VALUES(@collection,@account,SYSUTCDATETIME());
SELECT AccountCollectionItemId FROM dbo.AccountCollectionItem WHERE AccountCollectionId=@collection AND NotificationAccountId=@account;
""", ct, P("@collection", collection), P("@account", account)).ConfigureAwait(false);
}

/// <summary>
/// Matched on ProviderGroupId. AutoReplyPolicy must parse as a byte, and IsEnabled is always set to
/// true.
/// </summary>
static Task<long> UpsertGroupAsync(SqlConnection c, SqlTransaction tx, PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx, """
UPDATE dbo.WhatsAppGroup SET GroupName=@name,IsEnabled=@enabled,AutoReplyPolicy=@policy,UpdatedUtc=SYSUTCDATETIME()
WHERE ProviderGroupId=@provider;
IF @@ROWCOUNT=0
 INSERT dbo.WhatsAppGroup(ProviderGroupId,GroupName,IsEnabled,AutoReplyPolicy,CreatedUtc,UpdatedUtc)
 VALUES(@provider,@name,@enabled,@policy,SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT WhatsAppGroupId FROM dbo.WhatsAppGroup WHERE ProviderGroupId=@provider;
""", ct, P("@provider", e.Data["ProviderGroupId"]), P("@name", e.Data["GroupName"]),
P("@enabled", true), P("@policy", Byte(e, "AutoReplyPolicy")));

static async Task<long> UpsertGroupLinkAsync(SqlConnection c, SqlTransaction tx,
PlannedEntity e, CancellationToken ct)
{
// Unlike the phone and collection item upserts, the group and account are resolved by their
// natural keys, ProviderGroupId and ExchangeAccountId, rather than through the entity map. A
// missing row still throws.
var group = await ScalarIdAsync(c, tx, "SELECT WhatsAppGroupId FROM dbo.WhatsAppGroup WHERE ProviderGroupId=@id;", ct, P("@id", e.Data["GroupLegacyKey"])).ConfigureAwait(false);
var account = await ScalarIdAsync(c, tx, "SELECT NotificationAccountId FROM dbo.NotificationAccount WHERE ExchangeAccountId=@id;", ct, P("@id", e.Data["AccountExchangeId"])).ConfigureAwait(false);
return await ScalarIdAsync(c, tx, """
UPDATE dbo.AccountGroupLink SET IsEnabled=@enabled
WHERE NotificationAccountId=@account AND WhatsAppGroupId=@group;
IF @@ROWCOUNT=0
 INSERT dbo.AccountGroupLink(NotificationAccountId,WhatsAppGroupId,IsEnabled,CreatedUtc)
 VALUES(@account,@group,@enabled,SYSUTCDATETIME());
SELECT AccountGroupLinkId FROM dbo.AccountGroupLink WHERE NotificationAccountId=@account AND WhatsAppGroupId=@group;
""", ct, P("@account", account), P("@group", group), P("@enabled", true)).ConfigureAwait(false);
}

static async Task<long> UpsertGroupMemberAsync(SqlConnection c, SqlTransaction tx,
PlannedEntity e, CancellationToken ct)
{
// The group is found by ProviderGroupId directly, and members are then matched per group on the
// normalized phone.
var group = await ScalarIdAsync(c, tx, "SELECT WhatsAppGroupId FROM dbo.WhatsAppGroup WHERE ProviderGroupId=@id;", ct, P("@id", e.Data["GroupLegacyKey"])).ConfigureAwait(false);
return await ScalarIdAsync(c, tx, """
UPDATE dbo.GroupAutoReplyMember SET OriginalPhone=@original,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME()
WHERE WhatsAppGroupId=@group AND NormalizedPhone=@normalized;
IF @@ROWCOUNT=0
 INSERT dbo.GroupAutoReplyMember(WhatsAppGroupId,OriginalPhone,NormalizedPhone,IsEnabled,CreatedUtc,UpdatedUtc)
 VALUES(@group,@original,@normalized,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT GroupAutoReplyMemberId FROM dbo.GroupAutoReplyMember WHERE WhatsAppGroupId=@group AND NormalizedPhone=@normalized;
""", ct, P("@group", group), P("@original", e.Data["OriginalPhone"]),
P("@normalized", e.Data["NormalizedPhone"]), P("@enabled", true)).ConfigureAwait(false);
}

/// <summary>
/// Templates are matched on TemplateCode, and their text is kept as an append-only version history
/// instead of being overwritten on the template row.
/// </summary>
static async Task<long> UpsertTemplateAsync(SqlConnection c, SqlTransaction tx,
PlannedEntity e, CancellationToken ct)
{
var id = await ScalarNullableIdAsync(c, tx, "SELECT MessageTemplateId FROM dbo.MessageTemplate WHERE TemplateCode=@code;", ct, P("@code", e.Data["TemplateCode"])).ConfigureAwait(false);
if (id is null)
{
id = await ScalarIdAsync(c, tx, """
INSERT dbo.MessageTemplate(TemplateCode,DisplayName,IsActive,CreatedUtc,UpdatedUtc)
VALUES(@code,@name,1,SYSUTCDATETIME(),SYSUTCDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS bigint);
""", ct, P("@code", e.Data["TemplateCode"]), P("@name", e.Data["DisplayName"])).ConfigureAwait(false);
}
else
{
await NonQueryAsync(c, tx, "UPDATE dbo.MessageTemplate SET DisplayName=@name,IsActive=1,UpdatedUtc=SYSUTCDATETIME() WHERE MessageTemplateId=@id;", ct, P("@name", e.Data["DisplayName"]), P("@id", id.Value)).ConfigureAwait(false);
}
var latest = await ScalarTextAsync(c, tx, "SELECT TOP(1) TemplateText FROM dbo.MessageTemplateVersion WHERE MessageTemplateId=@id ORDER BY VersionNo DESC;", ct, P("@id", id.Value)).ConfigureAwait(false);
// A new version is written only when the text differs from the latest one. A template with no
// versions has a null latest, so any non-null text creates version 1.
if (!string.Equals(latest, e.Data["TemplateText"], StringComparison.Ordinal))
{
// UPDLOCK and HOLDLOCK hold the range while the next number is computed. For example, if the
// highest VersionNo is 3, the new row gets 4.
await NonQueryAsync(c, tx, """
DECLARE @next int;
SELECT @next=ISNULL(MAX(VersionNo),0)+1 FROM dbo.MessageTemplateVersion WITH(UPDLOCK,HOLDLOCK) WHERE MessageTemplateId=@id;
INSERT dbo.MessageTemplateVersion(MessageTemplateId,VersionNo,TemplateText,CreatedUtc) VALUES(@id,@next,@text,SYSUTCDATETIME());
""", ct, P("@id", id.Value), P("@text", e.Data["TemplateText"])).ConfigureAwait(false);
}
return id.Value;
}

static async Task<long> UpsertAutoReplyAsync(SqlConnection c, SqlTransaction tx,
PlannedEntity e, CancellationToken ct)
{
var legacyNumber = LongOrNull(e, "LegacyNumber");
// Looks up by LegacyNumber first and falls back to ActionCode only when the number is missing or
// matched nothing. For example, an entity with no number but an existing ActionCode updates that
// command.
long? id = legacyNumber is null ? null : await ScalarNullableIdAsync(c, tx, "SELECT AutoReplyCommandId FROM dbo.AutoReplyCommand WHERE LegacyNumber=@number;", ct, P("@number", legacyNumber)).ConfigureAwait(false);
id ??= await ScalarNullableIdAsync(c, tx, "SELECT AutoReplyCommandId FROM dbo.AutoReplyCommand WHERE ActionCode=@code;", ct, P("@code", e.Data["ActionCode"])).ConfigureAwait(false);
if (id is null)
{
id = await ScalarIdAsync(c, tx, """
INSERT dbo.AutoReplyCommand(ActionCode,LegacyNumber,ServiceName,HandlerKind,TextReply,IsActive,CreatedUtc,UpdatedUtc)
VALUES(@code,@number,@name,@kind,@text,@active,SYSUTCDATETIME(),SYSUTCDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS bigint);
""", ct, P("@code", e.Data["ActionCode"]), P("@number", legacyNumber ?? DBNull.Value), P("@name", e.Data["ServiceName"]), P("@kind", Byte(e, "HandlerKind")), P("@text", e.Data["TextReply"]), P("@active", Bool(e, "IsActive"))).ConfigureAwait(false);
}
else
{
// On update, ActionCode, LegacyNumber and HandlerKind keep their stored values, and only the name,
// reply text and active flag change.
await NonQueryAsync(c, tx, "UPDATE dbo.AutoReplyCommand SET ServiceName=@name,TextReply=@text,IsActive=@active,UpdatedUtc=SYSUTCDATETIME() WHERE AutoReplyCommandId=@id;", ct, P("@name", e.Data["ServiceName"]), P("@text", e.Data["TextReply"]), P("@active", Bool(e, "IsActive")), P("@id", id.Value)).ConfigureAwait(false);
}
var alias = e.Data["AliasText"];
if (!string.IsNullOrWhiteSpace(alias))
{
// Aliases are compared trimmed and upper-cased in the invariant culture. For example, " help "
// becomes "HELP".
var normalized = alias.Trim().ToUpperInvariant();
// An alias already owned by a different command raises a severity 16 error. That surfaces as a
// SqlException and rolls back the whole apply. Otherwise the alias row is refreshed or created for
// this command.
await NonQueryAsync(c, tx, """
IF EXISTS(SELECT 1 FROM dbo.AutoReplyAlias WHERE NormalizedAlias=@normalized AND AutoReplyCommandId<>@command)
 RAISERROR('Legacy Auto Reply alias conflicts with another command.',16,1);
ELSE IF EXISTS(SELECT 1 FROM dbo.AutoReplyAlias WHERE NormalizedAlias=@normalized)
 UPDATE dbo.AutoReplyAlias SET AliasText=@alias,IsActive=1,UpdatedUtc=SYSUTCDATETIME() WHERE NormalizedAlias=@normalized;
ELSE
 INSERT dbo.AutoReplyAlias(AutoReplyCommandId,AliasText,NormalizedAlias,IsActive,CreatedUtc,UpdatedUtc)
 VALUES(@command,@alias,@normalized,1,SYSUTCDATETIME(),SYSUTCDATETIME());
""", ct, P("@normalized", normalized), P("@command", id.Value), P("@alias", alias)).ConfigureAwait(false);
}
return id.Value;
}

/// <summary>
/// Matched on CurrencyName. Prices that fail to parse are stored as NULL, while DisplayOrder must
/// be a valid int or parsing throws.
/// </summary>
static Task<long> UpsertRateAsync(SqlConnection c, SqlTransaction tx, PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx, """
UPDATE dbo.PublishedExchangeRate SET BuyPrice=@buy,SellPrice=@sell,IsEnabled=@enabled,DisplayOrder=@order,LegacyId=@legacy,UpdatedUtc=SYSUTCDATETIME()
WHERE CurrencyName=@name;
IF @@ROWCOUNT=0
 INSERT dbo.PublishedExchangeRate(CurrencyName,BuyPrice,SellPrice,IsEnabled,DisplayOrder,LegacyId,CreatedUtc,UpdatedUtc)
 VALUES(@name,@buy,@sell,@enabled,@order,@legacy,SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT PublishedExchangeRateId FROM dbo.PublishedExchangeRate WHERE CurrencyName=@name;
""", ct, P("@name", e.Data["CurrencyName"]), P("@buy", DecimalOrNull(e, "BuyPrice")),
P("@sell", DecimalOrNull(e, "SellPrice")), P("@enabled", Bool(e, "IsEnabled")),
P("@order", Int(e, "DisplayOrder")), P("@legacy", LongOrNull(e, "LegacyId")));

/// <summary>
/// Matched on LegacyId alone. Each apply resets NextRunUtc to NULL, enables the job, and writes the
/// fixed MisfirePolicy and MisfireWindowSeconds values in both the update and insert branches.
/// LocalTime is parsed with the invariant culture, so "08:30" becomes 8 hours 30 minutes.
/// </summary>
static Task<long> UpsertScheduleAsync(SqlConnection c, SqlTransaction tx, PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx, """
UPDATE dbo.ScheduledJob SET DisplayName=@name,TaskKind=@task,RecurrenceKind=@recurrence,LocalTime=@time,
 TimeZoneId=@zone,TargetKind=@target,TargetReference=@reference,DestinationKind=@destination,Caption=@caption,
 MisfirePolicy=2,MisfireWindowSeconds=900,NextRunUtc=NULL,IsEnabled=1,UpdatedUtc=SYSUTCDATETIME()
WHERE LegacyId=@legacy;
IF @@ROWCOUNT=0
 INSERT dbo.ScheduledJob(DisplayName,TaskKind,RecurrenceKind,LocalTime,TimeZoneId,TargetKind,TargetReference,DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,NextRunUtc,IsEnabled,LegacyId,CreatedUtc,UpdatedUtc)
 VALUES(@name,@task,@recurrence,@time,@zone,@target,@reference,@destination,@caption,2,900,NULL,1,@legacy,SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT ScheduledJobId FROM dbo.ScheduledJob WHERE LegacyId=@legacy;
""", ct, P("@name", e.Data["DisplayName"]), P("@task", Byte(e, "TaskKind")),
P("@recurrence", Byte(e, "RecurrenceKind")), P("@time", TimeSpan.Parse(e.Data["LocalTime"],
System.Globalization.CultureInfo.InvariantCulture)), P("@zone", e.Data["TimeZoneId"]),
P("@target", Byte(e, "TargetKind")), P("@reference", e.Data["TargetReference"]),
P("@destination", Byte(e, "DestinationKind")), P("@caption", e.Data["Caption"]),
P("@legacy", LongOrNull(e, "LegacyId")));

/// <summary>
/// Keyed by the legacy fingerprint, table and key. The update also rewrites CreatedUtc and records
/// the current run id and source hash, so the row reflects the latest apply. IsGroup stays NULL
/// when the legacy value is absent.
/// </summary>
static Task<long> UpsertSettingArchiveAsync(
SqlConnection c,
SqlTransaction tx,
Guid runId,
LegacyMigrationPlan plan,
PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx,
"""
UPDATE dbo.LegacySettingArchive SET SettingName=@name,SettingValue=@value,IsGroup=@group,ParentLegacyKey=@parent,
 HasBinaryPayload=@binary,SourceSha256=@hash,MigrationRunId=@run,CreatedUtc=SYSUTCDATETIME()
WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyTable=@table AND LegacyKey=@key;
IF @@ROWCOUNT=0
 INSERT dbo.LegacySettingArchive(LegacyDatabaseFingerprint,LegacyTable,LegacyKey,SettingName,SettingValue,IsGroup,ParentLegacyKey,HasBinaryPayload,SourceSha256,MigrationRunId,CreatedUtc)
 VALUES(@fingerprint,@table,@key,@name,@value,@group,@parent,@binary,@hash,@run,SYSUTCDATETIME());
SELECT LegacySettingArchiveId FROM dbo.LegacySettingArchive WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyTable=@table AND LegacyKey=@key;
""", ct,
P("@fingerprint", plan.LegacyDatabaseFingerprint),
P("@table", e.Data["LegacyTable"]),
P("@key", e.Data["LegacyKey"]),
P("@name", e.Data["SettingName"]),
P("@value", e.Data["SettingValue"]),
P("@group", NullableBool(e, "IsGroup")),
P("@parent", e.Data["ParentLegacyKey"]),
P("@binary", Bool(e, "HasBinaryPayload")),
P("@hash", e.SourceSha256),
P("@run", runId));

/// <summary>
/// New intents are inserted unresolved. The update does not touch IsResolved or
/// ResolvedDeviceRouteId, so an intent resolved later keeps its resolution across re-applies. The
/// key is the entity's own LegacyKey, not a Data field.
/// </summary>
static Task<long> UpsertLegacyRouteIntentAsync(
SqlConnection c,
SqlTransaction tx,
LegacyMigrationPlan plan,
PlannedEntity e,
CancellationToken ct) => ScalarIdAsync(c, tx,
"""
UPDATE dbo.LegacyDeviceRouteIntent
   SET LegacySenderAddress=@address,OperationCode=@operation,BranchScope=@branch,
       DestinationType=@destination,WasEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME()
 WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyKey=@key;
IF @@ROWCOUNT=0
 INSERT dbo.LegacyDeviceRouteIntent(
   LegacyDatabaseFingerprint,LegacyKey,LegacySenderAddress,OperationCode,BranchScope,
   DestinationType,WasEnabled,IsResolved,ResolvedDeviceRouteId,CreatedUtc,UpdatedUtc)
 VALUES(@fingerprint,@key,@address,@operation,@branch,@destination,@enabled,0,NULL,
        SYSUTCDATETIME(),SYSUTCDATETIME());
SELECT LegacyDeviceRouteIntentId FROM dbo.LegacyDeviceRouteIntent
 WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyKey=@key;
""", ct,
P("@fingerprint", plan.LegacyDatabaseFingerprint),
P("@key", e.LegacyKey),
P("@address", e.Data["LegacySenderAddress"]),
P("@operation", e.Data["OperationCode"]),
P("@branch", e.Data["BranchScope"]),
P("@destination", Byte(e, "DestinationType")),
P("@enabled", Bool(e, "WasEnabled")));

/// <summary>
/// Returns null when no map row exists. Otherwise it returns the target id and the hash stored by
/// the last apply, which ApplyAsync compares for change detection.
/// </summary>
static async Task<(long Id, string Hash)?> ReadMapAsync(SqlConnection c, SqlTransaction tx,
LegacyMigrationPlan plan, PlannedEntity e, CancellationToken ct)
{
await using var command = Command(c, tx, "SELECT TargetEntityId,SourceSha256 FROM dbo.LegacyEntityMap WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyEntityType=@type AND LegacyKey=@key;", P("@fingerprint", plan.LegacyDatabaseFingerprint), P("@type", e.EntityType), P("@key", e.LegacyKey));
await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
return await reader.ReadAsync(ct).ConfigureAwait(false)
? (reader.GetInt64(0), reader.GetString(1))
: null;
}

/// <summary>
/// TargetEntityType is written with the legacy entity type string, so both type columns hold the
/// same value. The update branch keeps CreatedUtc from the first mapping.
/// </summary>
static Task SaveMapAsync(SqlConnection c, SqlTransaction tx, Guid runId,
LegacyMigrationPlan plan, PlannedEntity e, long targetId, CancellationToken ct) => NonQueryAsync(c, tx, """
UPDATE dbo.LegacyEntityMap SET TargetEntityType=@targetType,TargetEntityId=@targetId,SourceSha256=@hash,MigrationRunId=@run,UpdatedUtc=SYSUTCDATETIME()
WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyEntityType=@type AND LegacyKey=@key;
IF @@ROWCOUNT=0
 INSERT dbo.LegacyEntityMap(LegacyDatabaseFingerprint,LegacyEntityType,LegacyKey,TargetEntityType,TargetEntityId,SourceSha256,MigrationRunId,CreatedUtc,UpdatedUtc)
 VALUES(@fingerprint,@type,@key,@targetType,@targetId,@hash,@run,SYSUTCDATETIME(),SYSUTCDATETIME());
""", ct, P("@fingerprint", plan.LegacyDatabaseFingerprint), P("@type", e.EntityType),
P("@key", e.LegacyKey), P("@targetType", e.EntityType), P("@targetId", targetId),
P("@hash", e.SourceSha256), P("@run", runId));

/// <summary>
/// Maps a legacy key of a given type to the target id saved by SaveMapAsync. It throws through
/// ScalarIdAsync when the dependency was never applied.
/// </summary>
static Task<long> TargetIdAsync(SqlConnection c, SqlTransaction tx, LegacyMigrationPlan plan,
string type, string key, CancellationToken ct) => ScalarIdAsync(c, tx,
"SELECT TargetEntityId FROM dbo.LegacyEntityMap WHERE LegacyDatabaseFingerprint=@fingerprint AND LegacyEntityType=@type AND LegacyKey=@key;",
ct, P("@fingerprint", plan.LegacyDatabaseFingerprint), P("@type", type), P("@key", key));

/// <summary>
/// With LockOwner set to Transaction, the lock is released by the commit or rollback in ApplyAsync.
/// It waits up to 30000 milliseconds. A negative return code means timeout, deadlock or error, and
/// it is turned into an error that aborts the apply.
/// </summary>
static Task AcquireLockAsync(SqlConnection c, SqlTransaction tx, CancellationToken ct) => NonQueryAsync(c, tx,
"""
DECLARE @result int;
EXEC @result=sys.sp_getapplock @Resource=N'EvreVex.Cyrilia.LegacyMigration',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=30000;
IF @result<0 RAISERROR('Could not acquire Legacy migration lock.',16,1);
""", ct);

/// <summary>
/// The run row is written inside the transaction, so a failed apply leaves no run record behind.
/// </summary>
static Task InsertRunAsync(SqlConnection c, SqlTransaction tx, Guid runId,
LegacyMigrationPlan plan, CancellationToken ct) => NonQueryAsync(c, tx,
"INSERT dbo.LegacyMigrationRun(MigrationRunId,LegacyDatabaseFingerprint,MigrationMode,State,PlanSha256,ToolVersion,StartedUtc)\r\nVALUES(@run,@fingerprint,N'Apply',1,@hash,@version,SYSUTCDATETIME());",
ct, P("@run", runId), P("@fingerprint", plan.LegacyDatabaseFingerprint), P("@hash", plan.PlanSha256), P("@version", plan.ToolVersion));

/// <summary>
/// Marks the run as complete and stores the summary JSON built in ApplyAsync.
/// </summary>
static Task CompleteRunAsync(SqlConnection c, SqlTransaction tx, Guid runId, string summary,
CancellationToken ct) => NonQueryAsync(c, tx,
"UPDATE dbo.LegacyMigrationRun SET State=2,SummaryJson=@summary,CompletedUtc=SYSUTCDATETIME() WHERE MigrationRunId=@run;",
ct, P("@summary", summary), P("@run", runId));

/// <summary>
/// Copies one plan issue into the issue table, tagged with this run's id.
/// </summary>
static Task InsertIssueAsync(SqlConnection c, SqlTransaction tx, Guid runId,
MigrationIssue i, CancellationToken ct) => NonQueryAsync(c, tx,
"""
INSERT dbo.LegacyMigrationIssue(MigrationRunId,Severity,EntityType,LegacyKey,IssueCode,IssueText,CreatedUtc)
VALUES(@run,@severity,@entity,@key,@code,@text,SYSUTCDATETIME());
""", ct, P("@run", runId), P("@severity", i.Severity), P("@entity", i.EntityType),
P("@key", i.LegacyKey), P("@code", i.Code), P("@text", i.Message));

/// <summary>
/// Update-then-insert on SettingKey, so calling it twice with the same key never produces
/// duplicates.
/// </summary>
static Task SetProductSettingAsync(SqlConnection c, SqlTransaction tx,
string key, string value, CancellationToken ct) => NonQueryAsync(c, tx,
"UPDATE dbo.ProductSetting SET SettingValue=@value,UpdatedUtc=SYSUTCDATETIME() WHERE SettingKey=@key;\r\nIF @@ROWCOUNT=0 INSERT dbo.ProductSetting(SettingKey,SettingValue,UpdatedUtc) VALUES(@key,@value,SYSUTCDATETIME());",
ct, P("@key", key), P("@value", value));

/// <summary>
/// Every command is enlisted in the shared transaction, which SqlClient requires on a connection
/// that has an open transaction. It also gets a 180-second timeout. The caller owns and disposes
/// the returned command.
/// </summary>
static SqlCommand Command(SqlConnection c, SqlTransaction tx, string sql, params SqlParameter[] parameters)
{
var command = c.CreateCommand();
command.Transaction = tx;
command.CommandTimeout = 180;
command.CommandText = sql;
command.Parameters.AddRange(parameters);
return command;
}

static async Task NonQueryAsync(SqlConnection c, SqlTransaction tx, string sql, CancellationToken ct,
params SqlParameter[] parameters)
{
await using var command = Command(c, tx, sql, parameters);
await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
}

/// <summary>
/// Used both for dependency lookups and for upserts whose last SELECT returns the id. No row or a
/// NULL value throws, aborting the apply. Convert.ToInt64 accepts int as well as bigint identity
/// values.
/// </summary>
static async Task<long> ScalarIdAsync(SqlConnection c, SqlTransaction tx, string sql,
CancellationToken ct, params SqlParameter[] parameters)
{
await using var command = Command(c, tx, sql, parameters);
var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
if (value is null or DBNull)
{
throw new InvalidOperationException("Migration dependency or target row was not found.");
}
return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Same as ScalarIdAsync but turns no row or NULL into null, for lookups where absence means the
/// row should be created.
/// </summary>
static async Task<long?> ScalarNullableIdAsync(SqlConnection c, SqlTransaction tx, string sql,
CancellationToken ct, params SqlParameter[] parameters)
{
await using var command = Command(c, tx, sql, parameters);
var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
return value is null or DBNull ? null : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Returns the first column of the first row as text, or null when there is no row or the value is
/// NULL.
/// </summary>
static async Task<string?> ScalarTextAsync(SqlConnection c, SqlTransaction tx, string sql,
CancellationToken ct, params SqlParameter[] parameters)
{
await using var command = Command(c, tx, sql, parameters);
var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
return value is null or DBNull ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Null becomes DBNull.Value because SqlClient treats a null parameter value as a missing parameter
/// rather than SQL NULL.
/// </summary>
static SqlParameter P(string name, object? value) => new(name, value ?? DBNull.Value);
/// <summary>
/// bool.Parse ignores case, so "True" and "true" both work. Anything other than those words throws,
/// including null.
/// </summary>
static bool Bool(PlannedEntity e, string key) => bool.Parse(e.Data[key]!);
static object NullableBool(PlannedEntity e, string key) =>
e.Data[key] is null ? DBNull.Value : bool.Parse(e.Data[key]!);
/// <summary>
/// Throws for text outside 0 to 255. For example, "300" raises an OverflowException.
/// </summary>
static byte Byte(PlannedEntity e, string key) =>
byte.Parse(e.Data[key]!, System.Globalization.CultureInfo.InvariantCulture);
static int Int(PlannedEntity e, string key) => int.Parse(e.Data[key]!, System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Null, empty or non-integer text becomes DBNull instead of throwing. For example, "42" gives 42
/// and "n/a" gives NULL.
/// </summary>
static object LongOrNull(PlannedEntity e, string key) =>
long.TryParse(e.Data[key], System.Globalization.NumberStyles.Integer,
System.Globalization.CultureInfo.InvariantCulture, out var value)
? value
: DBNull.Value;
/// <summary>
/// NumberStyles.Number allows a sign, a decimal point and thousands separators under the invariant
/// culture. For example, "1,234.50" gives 1234.50, and text that does not parse gives NULL.
/// </summary>
static object DecimalOrNull(PlannedEntity e, string key) =>
decimal.TryParse(e.Data[key], System.Globalization.NumberStyles.Number,
System.Globalization.CultureInfo.InvariantCulture, out var value)
? value
: DBNull.Value;

/// <summary>
/// Holds the same thirteen types the UpsertAsync switch handles. Each type appears after every type
/// its upsert looks up, such as NotificationAccount before AccountPhone and AccountCollectionItem.
/// </summary>
static readonly string[] ApplyOrder =
[
"NotificationAccount", "AccountPhone", "AccountCollection", "AccountCollectionItem",
"WhatsAppGroup", "AccountGroupLink", "GroupAutoReplyMember", "MessageTemplate",
"AutoReplyCommand", "PublishedExchangeRate", "ScheduledJob", "LegacyDeviceRouteIntent", "LegacySettingArchive",
];
}
