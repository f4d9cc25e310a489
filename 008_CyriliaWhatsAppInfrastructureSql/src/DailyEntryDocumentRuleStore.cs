/*
 * Stores DailyEntry rules that target a specific source document, each paired with a template
 * delivery binding, and reads back the rules that apply to an account or group link. Writes run in
 * one serializable transaction: check the owner, insert or update the rule under its rowversion,
 * save the binding through TemplateDeliveryBindingStore, then re-read the row and commit.
 * Rowversions travel as base64 strings and are decoded to 8 bytes for the SQL filters. ReadCore is
 * the shared query behind reads, writes and deletes.
 */
using System.Data; using System.Data.Common;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>SQL persistence for specific-document DailyEntry rules and atomic template bindings.</summary>
public sealed class DailyEntryDocumentRuleStore : IDailyEntryDocumentRuleStore
{
    /// <summary>
    /// The authorization policy is optional, but DemandEdit treats a missing policy as a denial, so
    /// a store built without one can read but never save or delete.
    /// </summary>
    private readonly ISqlConnectionFactory connectionFactory;private readonly ISqlCommandDialect commandDialect;private readonly IOperationalAuthorizationPolicy? access;
    /// <summary>Creates a store.</summary>
    public DailyEntryDocumentRuleStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect,IOperationalAuthorizationPolicy? authorization=null){connectionFactory=factory;commandDialect=dialect;access=authorization;}
    /// <summary>Reads effective rules; rows linked to a different account or link fail closed.</summary>
    public async Task<IReadOnlyList<DailyEntryDocumentRule>> ReadAsync(long accountId,long? groupLinkId,CancellationToken ct)
    {
        // The pattern "groupLinkId is <=0" only rejects a non-null value, so a null group link is
        // allowed. If the link row is missing, ExecuteScalar yields null, Convert gives 0, and the
        // check fails because accountId is positive.
        if(accountId<=0||groupLinkId is<=0)throw new ArgumentException("Invalid rule owner.");
        using DbConnection c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false);if(groupLinkId is {} group){using DbCommand owner=Q(c,null,"SELECT NotificationAccountId FROM dbo.AccountGroupLink WHERE AccountGroupLinkId=@Id;",("Id",DbType.Int64,group));if(Convert.ToInt64(await owner.ExecuteScalarAsync(ct).ConfigureAwait(false))!=accountId)throw new ArgumentException("Group link belongs to another account or was deleted.");}return await ReadCore(c,null,accountId,groupLinkId,null,ct).ConfigureAwait(false);
    }
    /// <summary>Atomically inserts/updates a rule plus its binding using optimistic rowversions.</summary>
    public async Task<DailyEntryDocumentRule> SaveAsync(DailyEntryDocumentRule rule,CancellationToken ct)
    {
        // A new rule (Id 0) that already carries a RowVersion is rejected as a concurrency
        // conflict rather than being inserted.
        DemandEdit();rule.Validate();if(rule.Id==0&&rule.RowVersion is not null)throw new TemplateBindingConcurrencyException();
        using DbConnection c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false);using DbTransaction tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);await ValidateOwner(c,tx,rule,ct).ConfigureAwait(false);
        // The insert and the update share one parameter array; the insert SQL simply leaves @Id
        // and @Version unused. With no document, Json is null and Hash is a new 32-byte array.
        var parameters=new (string,DbType,object?)[]{("Scope",DbType.Byte,(object)(byte)rule.Scope),("Owner",DbType.Int64,(object)rule.OwnerId),("Json",DbType.String,(object?)(rule.Document==null?null:System.Text.Json.JsonSerializer.Serialize(rule.Document))),("Hash",DbType.Binary,(object)(rule.Document?.Fingerprint()??new byte[32])),("Direction",DbType.Byte,(object)(byte)rule.Direction),("Enabled",DbType.Boolean,(object)rule.IsEnabled),("Id",DbType.Int64,(object)rule.Id),("Version",DbType.Binary,(object?)Decode(rule.RowVersion))};
        // The insert returns SCOPE_IDENTITY as bigint. An existing rule is instead locked and
        // re-read, must keep its scope and owner, and is updated only where RowVer matches and the
        // rule is not deleted; any row count other than 1 is a conflict.
        long id=rule.Id;if(id==0){using DbCommand insert=Q(c,tx,"INSERT dbo.DailyEntryDocumentRule(ScopeKind,OwnerId,DocumentJson,DocumentHash,Direction,IsEnabled,UpdatedUtc)\r\nVALUES(@Scope,@Owner,@Json,@Hash,@Direction,@Enabled,SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);",parameters);id=Convert.ToInt64(await insert.ExecuteScalarAsync(ct).ConfigureAwait(false));}
        else{var current=(await ReadCore(c,tx,0,null,id,ct).ConfigureAwait(false)).SingleOrDefault();if(current is null)throw new TemplateBindingConcurrencyException();if(current.Scope!=rule.Scope||current.OwnerId!=rule.OwnerId)throw new ArgumentException("A rule cannot be reassigned to another owner.");using DbCommand u=Q(c,tx,"UPDATE dbo.DailyEntryDocumentRule SET DocumentJson=@Json,DocumentHash=@Hash,Direction=@Direction,\r\nIsEnabled=@Enabled,UpdatedUtc=SYSUTCDATETIME() WHERE DailyEntryRuleId=@Id AND RowVer=@Version AND IsDeleted=0;\r\nSELECT @@ROWCOUNT;",parameters);if(Convert.ToInt32(await u.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1)throw new TemplateBindingConcurrencyException();}
        // The binding is saved on the same connection and transaction, keyed by the DailyEntryRule
        // producer kind and the rule id, so it commits or rolls back together with the rule.
        var binding=await new TemplateDeliveryBindingStore(connectionFactory,commandDialect).SaveInTransactionAsync(c,tx,new(TemplateProducerKind.DailyEntryRule,id),rule.Binding,rule.BindingRowVersion,ct).ConfigureAwait(false);
        // The locked re-read must show the same binding rowversion that the binding save returned.
        // Throwing here skips Commit, and disposing the transaction then rolls back both writes.
        var saved=(await ReadCore(c,tx,0,null,id,ct).ConfigureAwait(false)).Single();if(saved.BindingRowVersion!=binding.RowVersion)throw new TemplateBindingConcurrencyException();tx.Commit();return saved;
    }
    /// <summary>Soft-deletes a rule when rule and binding rowversions still match.</summary>
    public async Task DeleteAsync(DailyEntryDocumentRule expected,CancellationToken ct)
    {
        DemandEdit();expected.Validate();using DbConnection c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false);using DbTransaction tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // Both the rule's and the binding's base64 rowversions must equal those the caller last
        // read; a missing or deleted rule counts as a conflict.
        var current=(await ReadCore(c,tx,0,null,expected.Id,ct).ConfigureAwait(false)).SingleOrDefault();if(current is null||current.RowVersion!=expected.RowVersion||current.BindingRowVersion!=expected.BindingRowVersion)throw new TemplateBindingConcurrencyException();
        // The delete only sets IsDeleted, which ReadCore's IsDeleted=0 filter then hides. The
        // binding rows are not touched here.
        if(current.Scope!=expected.Scope||current.OwnerId!=expected.OwnerId)throw new ArgumentException("Rule owner mismatch.");using DbCommand cmd=Q(c,tx,"UPDATE dbo.DailyEntryDocumentRule SET IsDeleted=1,UpdatedUtc=SYSUTCDATETIME() WHERE DailyEntryRuleId=@Id;",("Id",DbType.Int64,expected.Id));await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);tx.Commit();
    }
    /// <summary>
    /// General rules have no owner to check. Account rules need a live account. Other scopes
    /// resolve the group link to its live account. A null scalar fails the "is not string" test,
    /// and a document whose SourceIdentity differs from the owner's is rejected.
    /// </summary>
    private async Task ValidateOwner(DbConnection c,DbTransaction tx,DailyEntryDocumentRule rule,CancellationToken ct)
    {if(rule.Scope==DailyEntryRuleScope.General)return;string q=rule.Scope==DailyEntryRuleScope.Account?"SELECT SourceIdentity FROM dbo.NotificationAccount WHERE NotificationAccountId=@Owner AND DeletedUtc IS NULL;":"SELECT a.SourceIdentity FROM dbo.AccountGroupLink l JOIN dbo.NotificationAccount a ON a.NotificationAccountId=l.NotificationAccountId WHERE l.AccountGroupLinkId=@Owner AND a.DeletedUtc IS NULL;";using DbCommand cmd=Q(c,tx,q,("Owner",DbType.Int64,rule.OwnerId));if(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string source||(rule.Document is not null&&rule.Document.SourceIdentity!=source))throw new ArgumentException("Rule owner is missing or its source does not match the document.");}
    /// <summary>
    /// Passing an id selects that rule regardless of account or group. Without one, the query
    /// returns general rules plus those owned by the account or group. The inner joins drop rules
    /// that lack a producer or binding row. Locks are added only inside a transaction. Fetching
    /// 1001 rows lets the code detect more than 1000 and throw instead of truncating.
    /// </summary>
    internal async Task<IReadOnlyList<DailyEntryDocumentRule>> ReadCore(DbConnection c,DbTransaction? tx,long account,long? group,long? id,CancellationToken ct)
    {using DbCommand cmd=Q(c,tx,"SELECT TOP(1001) r.DailyEntryRuleId,r.ScopeKind,r.OwnerId,r.DocumentJson,r.Direction,r.IsEnabled,r.RowVer RuleVersion,b.*\r\nFROM dbo.DailyEntryDocumentRule r "+(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" JOIN dbo.TemplateDeliveryProducer p ON p.ProducerKind=5 AND p.ProducerId=r.DailyEntryRuleId\r\nJOIN dbo.TemplateDeliveryBinding b ON b.ProducerKind=5 AND b.ProducerId=r.DailyEntryRuleId AND b.DocumentType=7\r\nWHERE r.IsDeleted=0 AND ((@Id IS NOT NULL AND r.DailyEntryRuleId=@Id) OR (@Id IS NULL AND\r\n(r.ScopeKind=0 OR (r.ScopeKind=1 AND r.OwnerId=@Account) OR (r.ScopeKind=2 AND r.OwnerId=@Group))))\r\nORDER BY r.DailyEntryRuleId;",("Id",DbType.Int64,id),("Account",DbType.Int64,account),("Group",DbType.Int64,group));using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);var list=new List<DailyEntryDocumentRule>();while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(new(r.GetInt64(0),(DailyEntryRuleScope)r.GetByte(1),r.GetInt64(2),r.IsDBNull(3)?null:System.Text.Json.JsonSerializer.Deserialize<DailyEntrySourceDocumentKey>(r.GetString(3)),(DailyEntryDirection)r.GetByte(4),r.GetBoolean(5),TemplateDeliveryBindingStore.ReadBinding(r,ManualTemplateDocumentKind.DailyEntryNotice),Convert.ToBase64String((byte[])r["RuleVersion"]),Convert.ToBase64String((byte[])r["RowVer"])));if(list.Count>1000)throw new InvalidOperationException("DailyEntry rule scope exceeds the supported limit.");return list;}
    /// <summary>
    /// A null policy makes the expression null, which is not true, so the edit is denied.
    /// </summary>
    private void DemandEdit(){if(access?.Authorize(OperationalOperation.ManageTemplates).Allowed!=true)throw new UnauthorizedAccessException("Template settings permission is required.");}
    /// <summary>
    /// An 8-byte rowversion is 12 base64 characters, for example "AAAAAAAAB9E=". Text that is not
    /// valid base64 fails inside Convert.FromBase64String.
    /// </summary>
    private static byte[]? Decode(string? token){if(token is null)return null;byte[] b=Convert.FromBase64String(token);if(b.Length!=8)throw new ArgumentException("Invalid rowversion.");return b;}
    /// <summary>
    /// Builds every command through TemplateSql with this store's SQL dialect and the given
    /// transaction, which may be null.
    /// </summary>
    private DbCommand Q(DbConnection c,DbTransaction? tx,string sql,params(string,DbType,object?)[] parameters)=>TemplateSql.Command(c,tx,commandDialect,sql,parameters);
}
