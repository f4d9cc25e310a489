/*
 * Stores WhatsApp groups and their auto-reply member phone numbers in SQL Server, and syncs
 * provider groups into them. Each method opens its own connection, builds T-SQL text from dialect
 * markers and binds each value through the dialect under the same name and index as its marker.
 * Edits use optimistic concurrency: the caller's 8-byte rowversion must still match the row, and a
 * stale or missing row yields a conflict result instead of an exception. Writes that read before
 * they write run in serializable transactions with UPDLOCK/HOLDLOCK, so two concurrent callers
 * cannot both insert the same provider group or member.
 */
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

public sealed class GroupManagementStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect):IGroupManagementStore
{
 ISqlConnectionFactory _factory=factory;ISqlCommandDialect _dialect=dialect;
 /// <summary>
 /// Returns every group in one query; the correlated subqueries count only enabled account links
 /// and enabled members. Ordering by name and then id keeps groups with equal names in a fixed
 /// order.
 /// </summary>
 public async Task<IReadOnlyList<WhatsAppGroupManagementItem>> ReadGroupsAsync(CancellationToken ct){
 using DbConnection c=await _factory.OpenAsync(ct);using DbCommand cmd=c.CreateCommand();
 cmd.CommandText="SELECT g.WhatsAppGroupId,g.ProviderGroupId,g.GroupName,g.IsEnabled,g.AutoReplyPolicy,g.UpdatedUtc,g.RowVer,\r\n (SELECT COUNT(*) FROM dbo.AccountGroupLink l WHERE l.WhatsAppGroupId=g.WhatsAppGroupId AND l.IsEnabled=1) LinkedAccountCount,\r\n (SELECT COUNT(*) FROM dbo.GroupAutoReplyMember m WHERE m.WhatsAppGroupId=g.WhatsAppGroupId AND m.IsEnabled=1) MemberCount\r\nFROM dbo.WhatsAppGroup g ORDER BY g.GroupName,g.WhatsAppGroupId;";
 // A row whose RowVer is not binary fails on the cast. Null text columns map to empty strings.
 var list=new List<WhatsAppGroupManagementItem>();using DbDataReader r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))list.Add(new(Convert.ToInt64(r["WhatsAppGroupId"]),Convert.ToString(r["ProviderGroupId"])??"",Convert.ToString(r["GroupName"])??"",Convert.ToBoolean(r["IsEnabled"]),Convert.ToByte(r["AutoReplyPolicy"]),Convert.ToInt32(r["LinkedAccountCount"]),Convert.ToInt32(r["MemberCount"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"]));return list;}
 /// <summary>
 /// Finds the header by loading the full group list and filtering in memory, then uses a second
 /// connection for the members; an unknown id returns null before any member query runs. Unlike
 /// MemberCount, disabled members are included, and a member never updated shows its CreatedUtc.
 /// </summary>
 public async Task<WhatsAppGroupDetails?> ReadDetailsAsync(long id,CancellationToken ct){var all=await ReadGroupsAsync(ct);var head=all.FirstOrDefault(x=>x.WhatsAppGroupId==id);if(head is null)return null;using DbConnection c=await _factory.OpenAsync(ct);using DbCommand cmd=c.CreateCommand();var idMarker=_dialect.Marker("Id",0);cmd.CommandText="SELECT GroupAutoReplyMemberId,WhatsAppGroupId,OriginalPhone,NormalizedPhone,IsEnabled,COALESCE(UpdatedUtc,CreatedUtc) UpdatedUtc,RowVer\r\nFROM dbo.GroupAutoReplyMember WHERE WhatsAppGroupId="+idMarker+" ORDER BY GroupAutoReplyMemberId;";_dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);var members=new List<GroupAutoReplyMemberItem>();using DbDataReader r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))members.Add(new(Convert.ToInt64(r["GroupAutoReplyMemberId"]),id,Convert.ToString(r["OriginalPhone"])??"",Convert.ToString(r["NormalizedPhone"])??"",Convert.ToBoolean(r["IsEnabled"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"]));return new(head,members);}
 public async Task<ProviderGroupSyncResult> SyncProviderGroupsAsync(IReadOnlyList<SyncProviderGroupCommand> groups,CancellationToken ct) {
  Guard.NotNull(groups, nameof(groups));
  // Drops entries with a blank id or name and merges duplicates by trimmed id using ordinal
  // comparison, so the last entry's trimmed name wins. For example, ("a ","X") and ("a","Y")
  // become a single ("a","Y").
  var distinct = groups.Where(x => !string.IsNullOrWhiteSpace(x.ProviderGroupId)
      && !string.IsNullOrWhiteSpace(x.GroupName))
   .GroupBy(x => x.ProviderGroupId.Trim(), StringComparer.Ordinal)
   .Select(x => new SyncProviderGroupCommand(x.Key, x.Last().GroupName.Trim())).ToArray();
  // An input with nothing valid succeeds with all counts zero and never opens a connection.
  if (distinct.Length == 0) return new(true,0,0,0,0,null);
  // All groups are written in one serializable transaction, so any failure rolls back the entire
  // batch.
  await using var c = await _factory.OpenAsync(ct); await using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
  try {
   int added = 0, updated = 0;
   foreach (var g in distinct) {
    await using var cmd = c.CreateCommand(); cmd.Transaction = tx; var providerMarker = _dialect.Marker("ProviderGroupId",0); var nameMarker = _dialect.Marker("GroupName",1);
    // The script returns 1 when it inserts, 2 when it renames and 0 when the stored name already
    // matches. UPDLOCK with HOLDLOCK keeps the looked-up key locked until commit, so a concurrent
    // sync cannot insert the same id between the SELECT and the INSERT. New groups start disabled
    // with policy 0.
    cmd.CommandText = "DECLARE @ProviderIdValue nvarchar(200); SET @ProviderIdValue="+providerMarker+
     ";\r\nDECLARE @GroupNameValue nvarchar(250); SET @GroupNameValue="+nameMarker+
     ";\r\nDECLARE @Id bigint;\r\nSELECT @Id=WhatsAppGroupId FROM dbo.WhatsAppGroup WITH(UPDLOCK,HOLDLOCK) WHERE ProviderGroupId=@ProviderIdValue;\r\nIF @Id IS NULL\r\nBEGIN\r\n INSERT dbo.WhatsAppGroup(ProviderGroupId,GroupName,IsEnabled,AutoReplyPolicy,CreatedUtc,UpdatedUtc)\r\n VALUES(@ProviderIdValue,@GroupNameValue,0,0,SYSUTCDATETIME(),SYSUTCDATETIME());\r\n SELECT 1;\r\nEND\r\nELSE IF EXISTS(SELECT 1 FROM dbo.WhatsAppGroup WHERE WhatsAppGroupId=@Id AND GroupName<>@GroupNameValue)\r\nBEGIN\r\n UPDATE dbo.WhatsAppGroup SET GroupName=@GroupNameValue,UpdatedUtc=SYSUTCDATETIME() WHERE WhatsAppGroupId=@Id;\r\n SELECT 2;\r\nEND\r\nELSE SELECT 0;";
    _dialect.AddParameter(cmd,"ProviderGroupId",0,DbType.String,g.ProviderGroupId);
    _dialect.AddParameter(cmd,"GroupName",1,DbType.String,g.GroupName);
    // Any other value counts as unchanged.
    int change=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)); if(change==1)added++; else if(change==2)updated++;
   }
   // Unchanged equals the total minus added and updated; for example, 5 distinct groups with 2
   // added and 1 updated report 2 unchanged.
   await tx.CommitAsync(ct); return new(true,distinct.Length,added,updated,distinct.Length-added-updated,null);
  } catch { await tx.RollbackAsync(ct); throw; }
 }
 /// <summary>
 /// Upserts a single group. Unlike the batch sync, it always runs the UPDATE, so UpdatedUtc and
 /// RowVer change even when the name is the same. It returns the id and the current rowversion.
 /// </summary>
 public async Task<GroupMutationResult> SyncProviderGroupAsync(SyncProviderGroupCommand x,CancellationToken ct){
  if(string.IsNullOrWhiteSpace(x.ProviderGroupId))throw new ArgumentException("Provider group ID required.");if(string.IsNullOrWhiteSpace(x.GroupName))throw new ArgumentException("Provider group name required.");
  await using var c=await _factory.OpenAsync(ct);await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);await using var cmd=c.CreateCommand();cmd.Transaction=tx;
  var providerMarker=_dialect.Marker("ProviderGroupId",0);var nameMarker=_dialect.Marker("GroupName",1);
  // SCOPE_IDENTITY gives the id of the row inserted in this scope, so the final SELECT reads back
  // either the new group or the existing one.
  cmd.CommandText="DECLARE @ProviderIdValue nvarchar(200); SET @ProviderIdValue="+providerMarker+
   ";\r\nDECLARE @GroupNameValue nvarchar(250); SET @GroupNameValue="+nameMarker+
   ";\r\nDECLARE @Id bigint;\r\nSELECT @Id=WhatsAppGroupId FROM dbo.WhatsAppGroup WITH(UPDLOCK,HOLDLOCK) WHERE ProviderGroupId=@ProviderIdValue;\r\nIF @Id IS NULL\r\nBEGIN\r\n INSERT dbo.WhatsAppGroup(ProviderGroupId,GroupName,IsEnabled,AutoReplyPolicy,CreatedUtc,UpdatedUtc)\r\n VALUES(@ProviderIdValue,@GroupNameValue,0,0,SYSUTCDATETIME(),SYSUTCDATETIME());\r\n SET @Id=CAST(SCOPE_IDENTITY() AS bigint);\r\nEND\r\nELSE\r\n UPDATE dbo.WhatsAppGroup SET GroupName=@GroupNameValue,UpdatedUtc=SYSUTCDATETIME() WHERE WhatsAppGroupId=@Id;\r\nSELECT WhatsAppGroupId,RowVer FROM dbo.WhatsAppGroup WHERE WhatsAppGroupId=@Id;";
  _dialect.AddParameter(cmd,"ProviderGroupId",0,DbType.String,x.ProviderGroupId.Trim());_dialect.AddParameter(cmd,"GroupName",1,DbType.String,x.GroupName.Trim());
  // The reader is disposed before commit because the command still holds it open on the
  // connection. A missing result row rolls back and reports GROUP_SYNC_FAILED.
  await using var r=await cmd.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct)){await tx.RollbackAsync(ct);return new(false,false,null,null,"GROUP_SYNC_FAILED");}var id=Convert.ToInt64(r["WhatsAppGroupId"]);var rowVersion=(byte[])r["RowVer"];await r.DisposeAsync();await tx.CommitAsync(ct);return new(true,false,id,rowVersion,null);
 }
 public async Task<GroupMutationResult> UpdateGroupAsync(UpdateWhatsAppGroupCommand request,CancellationToken cancellationToken){
  // The policy is a byte, so only 0, 1 and 2 pass, and the rowversion must be exactly 8 bytes.
  if(request.AutoReplyPolicy>2)throw new ArgumentOutOfRangeException(nameof(request.AutoReplyPolicy));if(request.RowVersion.Length!=8)throw new ArgumentException("rowversion must be 8 bytes");
  await using var connection=await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
  // Runs on the same connection and transaction before any write.
  await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken,true).ConfigureAwait(false);
  // OUTPUT returns the new RowVer only when both the id and the version match, so a stale version
  // produces no row.
  await using var command=TemplateSql.Command(connection,transaction,_dialect,"UPDATE dbo.WhatsAppGroup\r\nSET GroupName = @Name, IsEnabled = @Enabled, AutoReplyPolicy = @Policy, UpdatedUtc = SYSUTCDATETIME()\r\nOUTPUT inserted.RowVer\r\nWHERE WhatsAppGroupId = @Group AND RowVer = @Version;",("Name",DbType.String,request.GroupName.Trim()),("Enabled",DbType.Boolean,request.IsEnabled),("Policy",DbType.Byte,request.AutoReplyPolicy),("Group",DbType.Int64,request.WhatsAppGroupId),("Version",DbType.Binary,request.RowVersion));
  // On a conflict the transaction is disposed without commit.
  object? scalar=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);if(scalar is not byte[] version)return GroupMutationResult.Conflict();
  // Only enabling a group consults the activation guard. A non-null error code is returned without
  // committing, so the update does not persist.
  if(request.IsEnabled){var gate=await AccountDependencyActivationGuard.ReadGroupErrorAsync(connection,transaction,_dialect,request.WhatsAppGroupId,cancellationToken).ConfigureAwait(false);if(gate is not null){return new(false,false,request.WhatsAppGroupId,null,gate);}}
  // The caller receives the new rowversion for its next edit.
  transaction.Commit();return new(true,false,request.WhatsAppGroupId,version,null);
 }
 /// <summary>
 /// Checks for an existing member with the same group and trimmed normalized phone under
 /// UPDLOCK/HOLDLOCK, so two concurrent adds of one number cannot both insert. Because the
 /// normalized phone appears twice in the script, it is bound again at index 4 under its own name.
 /// NULL from the script means a duplicate and maps to GROUP_MEMBER_EXISTS. A successful add
 /// returns the new id but no rowversion.
 /// </summary>
 public async Task<GroupMutationResult> AddMemberAsync(AddGroupMemberCommand x,CancellationToken ct){if(string.IsNullOrWhiteSpace(x.NormalizedPhone))throw new ArgumentException("Normalized phone required.");await using var c=await _factory.OpenAsync(ct);await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);await using var cmd=c.CreateCommand();cmd.Transaction=tx;var groupMarker=_dialect.Marker("GroupId",0);var originalMarker=_dialect.Marker("Original",1);var normalizedMarker=_dialect.Marker("Normalized",2);var enabledMarker=_dialect.Marker("Enabled",3);var duplicateMarker=_dialect.Marker("Normalized2",4);cmd.CommandText="IF EXISTS(SELECT 1 FROM dbo.GroupAutoReplyMember WITH(UPDLOCK,HOLDLOCK) WHERE WhatsAppGroupId="+groupMarker+" AND NormalizedPhone="+duplicateMarker+") SELECT CAST(NULL AS bigint);\r\nELSE BEGIN INSERT dbo.GroupAutoReplyMember(WhatsAppGroupId,OriginalPhone,NormalizedPhone,IsEnabled,CreatedUtc,UpdatedUtc) VALUES("+groupMarker+","+originalMarker+","+normalizedMarker+","+enabledMarker+",SYSUTCDATETIME(),SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);END";_dialect.AddParameter(cmd,"GroupId",0,DbType.Int64,x.WhatsAppGroupId);_dialect.AddParameter(cmd,"Original",1,DbType.String,x.OriginalPhone.Trim());_dialect.AddParameter(cmd,"Normalized",2,DbType.String,x.NormalizedPhone.Trim());_dialect.AddParameter(cmd,"Enabled",3,DbType.Boolean,x.IsEnabled);_dialect.AddParameter(cmd,"Normalized2",4,DbType.String,x.NormalizedPhone.Trim());var raw=await cmd.ExecuteScalarAsync(ct);if(raw is null or DBNull){await tx.RollbackAsync(ct);return new(false,false,null,null,"GROUP_MEMBER_EXISTS");}await tx.CommitAsync(ct);return new(true,false,Convert.ToInt64(raw),null,null);}
 /// <summary>
 /// Only the enabled flag can change here. Its marker uses index 0 because MutateMemberAsync binds
 /// the value first, then the id at 1 and the rowversion at 2.
 /// </summary>
 public Task<GroupMutationResult> UpdateMemberAsync(UpdateGroupMemberCommand x,CancellationToken ct)=>MutateMemberAsync(x.GroupAutoReplyMemberId,x.RowVersion,"IsEnabled = "+_dialect.Marker("Enabled",0)+", UpdatedUtc=SYSUTCDATETIME()",("Enabled",DbType.Boolean,x.IsEnabled),ct);
 /// <summary>
 /// Runs without a transaction or rowversion length check. A row count of 0 means the id is unknown
 /// or the version is stale, and both map to Conflict.
 /// </summary>
 public async Task<GroupMutationResult> DeleteMemberAsync(DeleteGroupMemberCommand x,CancellationToken ct){await using var c=await _factory.OpenAsync(ct);await using var cmd=c.CreateCommand();var idMarker=_dialect.Marker("Id",0);var rowVersionMarker=_dialect.Marker("RowVer",1);cmd.CommandText="DELETE FROM dbo.GroupAutoReplyMember WHERE GroupAutoReplyMemberId="+idMarker+" AND RowVer="+rowVersionMarker+";SELECT @@ROWCOUNT;";_dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.GroupAutoReplyMemberId);_dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,x.RowVersion);return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct))==0?GroupMutationResult.Conflict():new(true,false,x.GroupAutoReplyMemberId,null,null);}
 /// <summary>
 /// The SET fragment must refer to its value through marker index 0. The UPDATE returns the new
 /// RowVer through OUTPUT, and no row (null) becomes Conflict.
 /// </summary>
 async Task<GroupMutationResult> MutateMemberAsync(long id,byte[] rv,string @set,(string N,DbType T,object V)value,CancellationToken ct){if(rv.Length!=8)throw new ArgumentException("rowversion must be 8 bytes");await using var c=await _factory.OpenAsync(ct);await using var cmd=c.CreateCommand();_dialect.AddParameter(cmd,value.N,0,value.T,value.V);var idMarker=_dialect.Marker("Id",1);var rowVersionMarker=_dialect.Marker("RowVer",2);_dialect.AddParameter(cmd,"Id",1,DbType.Int64,id);_dialect.AddParameter(cmd,"RowVer",2,DbType.Binary,rv);cmd.CommandText="UPDATE dbo.GroupAutoReplyMember SET "+@set+" OUTPUT inserted.RowVer WHERE GroupAutoReplyMemberId="+idMarker+" AND RowVer="+rowVersionMarker+";";var result=await cmd.ExecuteScalarAsync(ct);return result is null or DBNull?GroupMutationResult.Conflict():new(true,false,id,(byte[])result,null);}
}
