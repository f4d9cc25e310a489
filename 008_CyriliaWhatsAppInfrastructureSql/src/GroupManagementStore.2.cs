/*
 * Reads and changes WhatsApp groups and their auto-reply member phone numbers in SQL Server
 * tables. It relies on an injected connection factory and a dialect that supplies parameter
 * markers and binds parameter values. The reads return each group with its enabled link and member
 * counts, plus a single group's member list. Group upserts keyed by provider ID run in
 * serializable transactions with key-range locks. Updates and deletes of groups and members match
 * on ID plus rowversion, so a stale or missing row is reported as a conflict rather than
 * overwritten; no connection or transaction is shared between calls.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class GroupManagementStore : IGroupManagementStore
{
    /// <summary>
    /// Both services are set once in the constructor, and every method opens a fresh connection
    /// from the factory.
    /// </summary>
    private ISqlConnectionFactory factory;
    private ISqlCommandDialect dialect;

    public GroupManagementStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    {
        this.factory = factory;
        this.dialect = dialect;
    }

    /// <summary>
    /// Returns one item per group, ordered by name and then by ID so groups with equal names keep a
    /// stable order. The two correlated subqueries count only enabled account links and enabled
    /// members, so a group with three members of which one is disabled reports 2. An empty table
    /// yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<WhatsAppGroupManagementItem>> ReadGroupsAsync(CancellationToken ct)
    {
        using var c = await factory.OpenAsync(ct);
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT g.WhatsAppGroupId,g.ProviderGroupId,g.GroupName,g.IsEnabled,g.AutoReplyPolicy,g.UpdatedUtc,g.RowVer,
 (SELECT COUNT(*) FROM dbo.AccountGroupLink l WHERE l.WhatsAppGroupId=g.WhatsAppGroupId AND l.IsEnabled=1) LinkedAccountCount,
 (SELECT COUNT(*) FROM dbo.GroupAutoReplyMember m WHERE m.WhatsAppGroupId=g.WhatsAppGroupId AND m.IsEnabled=1) MemberCount
FROM dbo.WhatsAppGroup g ORDER BY g.GroupName,g.WhatsAppGroupId;
""";
        var list = new List<WhatsAppGroupManagementItem>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new WhatsAppGroupManagementItem(
                Convert.ToInt64(r["WhatsAppGroupId"]),
                Convert.ToString(r["ProviderGroupId"]) ?? "",
                Convert.ToString(r["GroupName"]) ?? "",
                Convert.ToBoolean(r["IsEnabled"]),
                Convert.ToByte(r["AutoReplyPolicy"]),
                Convert.ToInt32(r["LinkedAccountCount"]),
                Convert.ToInt32(r["MemberCount"]),
                Convert.ToDateTime(r["UpdatedUtc"]),
                (byte[])r["RowVer"]));
        return list;
    }

    /// <summary>
    /// Finds the header by loading the full group list and filtering in memory, so the cost grows
    /// with the number of groups. An unknown ID returns null before the member query runs. The
    /// members are then read on a second connection, and that list includes disabled members that
    /// the header count leaves out.
    /// </summary>
    public async Task<WhatsAppGroupDetails?> ReadDetailsAsync(long id, CancellationToken ct)
    {
        var all = await ReadGroupsAsync(ct);
        var head = all.FirstOrDefault(x => x.WhatsAppGroupId == id);
        if (head == null) return null;

        using var c = await factory.OpenAsync(ct);
        using var cmd = c.CreateCommand();
        var marker = dialect.Marker("Id", 0);
        // COALESCE reports CreatedUtc as the member's UpdatedUtc when the row has never been
        // updated.
        cmd.CommandText = $"SELECT GroupAutoReplyMemberId,WhatsAppGroupId,OriginalPhone,NormalizedPhone,IsEnabled,COALESCE(UpdatedUtc,CreatedUtc) UpdatedUtc,RowVer\r\nFROM dbo.GroupAutoReplyMember WHERE WhatsAppGroupId={marker} ORDER BY GroupAutoReplyMemberId;";
        // Position 0 and the name "Id" must match the marker built above, or the dialect binds the
        // value to the wrong placeholder.
        dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);
        var members = new List<GroupAutoReplyMemberItem>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            members.Add(new GroupAutoReplyMemberItem(
                Convert.ToInt64(r["GroupAutoReplyMemberId"]),
                id,
                Convert.ToString(r["OriginalPhone"]) ?? "",
                Convert.ToString(r["NormalizedPhone"]) ?? "",
                Convert.ToBoolean(r["IsEnabled"]),
                Convert.ToDateTime(r["UpdatedUtc"]),
                (byte[])r["RowVer"]));
        return new WhatsAppGroupDetails(head, members);
    }

    /// <summary>
    /// Drops entries whose ID or name is blank, then groups the rest by trimmed ID with
    /// case-sensitive ordinal comparison, keeping the last entry's trimmed name. For example, (" a
    /// ","X") and ("a","Y") collapse to a single command ("a","Y"), while "A" stays separate.
    /// </summary>
    public async Task<ProviderGroupSyncResult> SyncProviderGroupsAsync(IReadOnlyList<SyncProviderGroupCommand> groups, CancellationToken ct)
    {
        Guard.NotNull(groups, nameof(groups));
        var distinct = groups
            .Where(x => !string.IsNullOrWhiteSpace(x.ProviderGroupId) && !string.IsNullOrWhiteSpace(x.GroupName))
            .GroupBy(x => x.ProviderGroupId.Trim(), StringComparer.Ordinal)
            .Select(x => new SyncProviderGroupCommand(x.Key, x.Last().GroupName.Trim()))
            .ToArray();
        // With nothing left to sync, this returns success with all counts zero and never opens a
        // connection.
        if (distinct.Length == 0)
            return new ProviderGroupSyncResult(true, 0, 0, 0, 0, null);
        using var c = await factory.OpenAsync(ct);
        // A single serializable transaction covers the whole batch, so either every group is
        // written or none is.
        using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        int added = 0, updated = 0;
        try
        {
            foreach (var group in distinct)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                var id = dialect.Marker("ProviderGroupId", 0);
                var nameMarker = dialect.Marker("GroupName", 1);
                // UPDLOCK,HOLDLOCK lock the key range for this provider ID, so a concurrent sync
                // cannot insert the same ID between the lookup and the insert. The script returns
                // 1 when it inserts, 2 when it renames, and 0 when the name is already equal. New
                // groups start disabled with policy 0.
                cmd.CommandText = $"""
DECLARE @ProviderIdValue nvarchar(200); SET @ProviderIdValue={id};
DECLARE @GroupNameValue nvarchar(250); SET @GroupNameValue={nameMarker};
DECLARE @Id bigint;
SELECT @Id=WhatsAppGroupId FROM dbo.WhatsAppGroup WITH(UPDLOCK,HOLDLOCK) WHERE ProviderGroupId=@ProviderIdValue;
IF @Id IS NULL
BEGIN
 INSERT dbo.WhatsAppGroup(ProviderGroupId,GroupName,IsEnabled,AutoReplyPolicy,CreatedUtc,UpdatedUtc)
 VALUES(@ProviderIdValue,@GroupNameValue,0,0,SYSUTCDATETIME(),SYSUTCDATETIME());
 SELECT 1;
END
ELSE IF EXISTS(SELECT 1 FROM dbo.WhatsAppGroup WHERE WhatsAppGroupId=@Id AND GroupName<>@GroupNameValue)
BEGIN
 UPDATE dbo.WhatsAppGroup SET GroupName=@GroupNameValue,UpdatedUtc=SYSUTCDATETIME() WHERE WhatsAppGroupId=@Id;
 SELECT 2;
END
ELSE SELECT 0;
""";
                dialect.AddParameter(cmd, "ProviderGroupId", 0, DbType.String, group.ProviderGroupId);
                dialect.AddParameter(cmd, "GroupName", 1, DbType.String, group.GroupName);
                // The status is the first column of the first row returned by the script; a 0
                // changes neither counter.
                var state = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
                if (state == 1) added++;
                else if (state == 2) updated++;
            }
            await tx.CommitAsync(ct);
            // The unchanged count is whatever remains of the batch: 5 distinct groups with 2 added
            // and 1 renamed gives 2 unchanged.
            return new ProviderGroupSyncResult(true, distinct.Length, added, updated, distinct.Length - added - updated, null);
        }
        catch
        {
            // Any failure, including cancellation, rolls back every group written so far and then
            // rethrows.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Unlike the batch sync, this always rewrites the name and UpdatedUtc of an existing group,
    /// even when the name is unchanged. It returns the group ID together with the new rowversion
    /// that later updates need.
    /// </summary>
    public async Task<GroupMutationResult> SyncProviderGroupAsync(SyncProviderGroupCommand x, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(x.ProviderGroupId)) throw new ArgumentException("Provider group ID required.");
        if (string.IsNullOrWhiteSpace(x.GroupName)) throw new ArgumentException("Provider group name required.");
        using var c = await factory.OpenAsync(ct);
        using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        var id = dialect.Marker("ProviderGroupId", 0);
        var name = dialect.Marker("GroupName", 1);
        cmd.CommandText = $"""
DECLARE @ProviderIdValue nvarchar(200); SET @ProviderIdValue={id};
DECLARE @GroupNameValue nvarchar(250); SET @GroupNameValue={name};
DECLARE @Id bigint;
SELECT @Id=WhatsAppGroupId FROM dbo.WhatsAppGroup WITH(UPDLOCK,HOLDLOCK) WHERE ProviderGroupId=@ProviderIdValue;
IF @Id IS NULL
BEGIN
 INSERT dbo.WhatsAppGroup(ProviderGroupId,GroupName,IsEnabled,AutoReplyPolicy,CreatedUtc,UpdatedUtc)
 VALUES(@ProviderIdValue,@GroupNameValue,0,0,SYSUTCDATETIME(),SYSUTCDATETIME());
 SET @Id=CAST(SCOPE_IDENTITY() AS bigint);
END
ELSE
 UPDATE dbo.WhatsAppGroup SET GroupName=@GroupNameValue,UpdatedUtc=SYSUTCDATETIME() WHERE WhatsAppGroupId=@Id;
SELECT WhatsAppGroupId,RowVer FROM dbo.WhatsAppGroup WHERE WhatsAppGroupId=@Id;
""";
        dialect.AddParameter(cmd, "ProviderGroupId", 0, DbType.String, x.ProviderGroupId.Trim());
        dialect.AddParameter(cmd, "GroupName", 1, DbType.String, x.GroupName.Trim());
        using var r = await cmd.ExecuteReaderAsync(ct);
        // With no row to read, the transaction is rolled back and a failure code is returned
        // instead of an exception.
        if (!await r.ReadAsync(ct))
        {
            await tx.RollbackAsync(ct);
            return new GroupMutationResult(false,false,null,null,"GROUP_SYNC_FAILED");
        }
        var groupId = Convert.ToInt64(r["WhatsAppGroupId"]);
        var version = (byte[])r["RowVer"];
        // The reader is closed before the commit because an open reader still occupies the
        // connection.
        await r.DisposeAsync();
        await tx.CommitAsync(ct);
        return new GroupMutationResult(true, false, groupId, version, null);
    }

    /// <summary>
    /// Policy values above 2 and rowversions not exactly 8 bytes are rejected before the database
    /// is touched. The UPDATE matches only when both the ID and the rowversion still match. OUTPUT
    /// then returns the new rowversion, and a missing or stale row produces no value, which becomes
    /// a conflict.
    /// </summary>
    public async Task<GroupMutationResult> UpdateGroupAsync(UpdateWhatsAppGroupCommand x, CancellationToken ct)
    {
        if (x.AutoReplyPolicy > 2) throw new ArgumentOutOfRangeException(nameof(x.AutoReplyPolicy));
        if (x.RowVersion.Length != 8) throw new ArgumentException("rowversion must be 8 bytes");
        using var c = await factory.OpenAsync(ct);
        using var cmd = c.CreateCommand();
        var name = dialect.Marker("Name", 0);
        var enabled = dialect.Marker("Enabled", 1);
        var policy = dialect.Marker("Policy", 2);
        var id = dialect.Marker("Id", 3);
        var version = dialect.Marker("RowVer", 4);
        cmd.CommandText = $"UPDATE dbo.WhatsAppGroup SET GroupName={name},IsEnabled={enabled},AutoReplyPolicy={policy},UpdatedUtc=SYSUTCDATETIME() OUTPUT inserted.RowVer WHERE WhatsAppGroupId={id} AND RowVer={version};";
        dialect.AddParameter(cmd,"Name",0,DbType.String,x.GroupName.Trim());
        dialect.AddParameter(cmd,"Enabled",1,DbType.Boolean,x.IsEnabled);
        dialect.AddParameter(cmd,"Policy",2,DbType.Byte,x.AutoReplyPolicy);
        dialect.AddParameter(cmd,"Id",3,DbType.Int64,x.WhatsAppGroupId);
        dialect.AddParameter(cmd,"RowVer",4,DbType.Binary,x.RowVersion);
        var raw = await cmd.ExecuteScalarAsync(ct);
        return raw is null or DBNull ? GroupMutationResult.Conflict() : new GroupMutationResult(true,false,x.WhatsAppGroupId,(byte[])raw,null);
    }

    /// <summary>
    /// The existence check and the insert run in one serializable transaction, and the locks on the
    /// group and normalized phone stop two callers from adding the same phone to a group. Both
    /// phone values are trimmed before binding.
    /// </summary>
    public async Task<GroupMutationResult> AddMemberAsync(AddGroupMemberCommand x, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(x.NormalizedPhone)) throw new ArgumentException("Normalized phone required.");
        using var c = await factory.OpenAsync(ct);
        using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        var group = dialect.Marker("GroupId", 0);
        var original = dialect.Marker("Original", 1);
        var normalized = dialect.Marker("Normalized", 2);
        var enabled = dialect.Marker("Enabled", 3);
        var normalized2 = dialect.Marker("Normalized2", 4);
        // The script yields a NULL ID for a duplicate and the new identity otherwise, so one
        // scalar result covers both outcomes.
        cmd.CommandText = $"IF EXISTS(SELECT 1 FROM dbo.GroupAutoReplyMember WITH(UPDLOCK,HOLDLOCK) WHERE WhatsAppGroupId={group} AND NormalizedPhone={normalized2}) SELECT CAST(NULL AS bigint);\r\nELSE BEGIN INSERT dbo.GroupAutoReplyMember(WhatsAppGroupId,OriginalPhone,NormalizedPhone,IsEnabled,CreatedUtc,UpdatedUtc) VALUES({group},{original},{normalized},{enabled},SYSUTCDATETIME(),SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);END";
        dialect.AddParameter(cmd, "GroupId", 0, DbType.Int64, x.WhatsAppGroupId);
        dialect.AddParameter(cmd, "Original", 1, DbType.String, x.OriginalPhone.Trim());
        dialect.AddParameter(cmd, "Normalized", 2, DbType.String, x.NormalizedPhone.Trim());
        dialect.AddParameter(cmd, "Enabled", 3, DbType.Boolean, x.IsEnabled);
        dialect.AddParameter(cmd, "Normalized2", 4, DbType.String, x.NormalizedPhone.Trim());
        var raw = await cmd.ExecuteScalarAsync(ct);
        if (raw is null || raw is DBNull)
        {
            await tx.RollbackAsync(ct);
            return new GroupMutationResult(false,false,null,null,"GROUP_MEMBER_EXISTS");
        }
        await tx.CommitAsync(ct);
        // Success carries the new member ID but no rowversion, so a caller must reread the group
        // details before updating or deleting this member.
        return new GroupMutationResult(true,false,Convert.ToInt64(raw),null,null);
    }

    /// <summary>
    /// Only IsEnabled and UpdatedUtc change here. The SET fragment uses marker position 0, which
    /// MutateMemberAsync reserves for the single value it is given.
    /// </summary>
    public Task<GroupMutationResult> UpdateMemberAsync(UpdateGroupMemberCommand x, CancellationToken ct)
        => MutateMemberAsync(x.GroupAutoReplyMemberId,x.RowVersion,"IsEnabled = " + dialect.Marker("Enabled",0)+", UpdatedUtc=SYSUTCDATETIME()",("Enabled",DbType.Boolean,x.IsEnabled),ct);

    public async Task<GroupMutationResult> DeleteMemberAsync(DeleteGroupMemberCommand x, CancellationToken ct)
    {
        using var c = await factory.OpenAsync(ct);
        using var cmd = c.CreateCommand();
        var id = dialect.Marker("Id", 0);
        var version = dialect.Marker("RowVer", 1);
        cmd.CommandText = $"DELETE FROM dbo.GroupAutoReplyMember WHERE GroupAutoReplyMemberId={id} AND RowVer={version};SELECT @@ROWCOUNT;";
        dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.GroupAutoReplyMemberId);
        dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,x.RowVersion);
        var rows = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        return rows == 0 ? GroupMutationResult.Conflict() : new GroupMutationResult(true,false,x.GroupAutoReplyMemberId,null,null);
    }

    /// <summary>
    /// The set fragment must refer to its value through marker position 0, because Id and RowVer
    /// are bound at positions 1 and 2. Parameters are added in position order before the command
    /// text is built. When the ID or rowversion no longer matches, OUTPUT returns nothing and the
    /// result is a conflict.
    /// </summary>
    private async Task<GroupMutationResult> MutateMemberAsync(long id,byte[] rv,string set,(string Name,DbType Type,object Value) value,CancellationToken ct)
    {
        if (rv.Length!=8) throw new ArgumentException("rowversion must be 8 bytes");
        using var c=await factory.OpenAsync(ct);
        using var cmd=c.CreateCommand();
        dialect.AddParameter(cmd,value.Name,0,value.Type,value.Value);
        var idMarker=dialect.Marker("Id",1); var versionMarker=dialect.Marker("RowVer",2);
        dialect.AddParameter(cmd,"Id",1,DbType.Int64,id);
        dialect.AddParameter(cmd,"RowVer",2,DbType.Binary,rv);
        cmd.CommandText=$"UPDATE dbo.GroupAutoReplyMember SET {set} OUTPUT inserted.RowVer WHERE GroupAutoReplyMemberId={idMarker} AND RowVer={versionMarker};";
        var raw=await cmd.ExecuteScalarAsync(ct);
        return raw is null or DBNull ? GroupMutationResult.Conflict() : new GroupMutationResult(true,false,id,(byte[])raw,null);
    }
}
