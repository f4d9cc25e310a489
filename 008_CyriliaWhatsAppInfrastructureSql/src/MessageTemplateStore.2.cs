/*
 * Reads and changes message templates, their numbered versions, and the assignments that bind a
 * version to an operation code with an optional account and group, using SQL Server statements.
 * Each public method opens its own connection from the factory. The dialect supplies each
 * parameter marker and binds its value, so every Marker call is paired with an AddParameter call
 * of the same name and position. Check-then-insert writes run in serializable transactions with
 * UPDLOCK/HOLDLOCK and report a duplicate as a failed result with a code rather than an exception,
 * while the switch relies on a row version check. ReadDetailsAsync builds on ReadTemplatesAsync,
 * and both create methods share InsertVersionAsync inside their own transaction.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Templates;
using System.Data;
using System.Data.Common;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class MessageTemplateStore : IMessageTemplateStore
{
    private ISqlConnectionFactory factory; private ISqlCommandDialect dialect;
    public MessageTemplateStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect){this.factory=factory;this.dialect=dialect;}

    /// <summary>
    /// Returns every template with its highest-numbered version, chosen by OUTER APPLY with TOP(1)
    /// ordered by VersionNo descending. A template with no versions still appears, with version
    /// number 0 and version id 0. A null DisplayName falls back to the code and a null UpdatedUtc
    /// falls back to CreatedUtc, both for output and for sorting.
    /// </summary>
    public async Task<IReadOnlyList<MessageTemplateListItem>> ReadTemplatesAsync(CancellationToken ct)
    {
        using var c=await factory.OpenAsync(ct).ConfigureAwait(false);using var cmd=c.CreateCommand();
        cmd.CommandText="""
SELECT t.MessageTemplateId,t.TemplateCode,COALESCE(t.DisplayName,t.TemplateCode) DisplayName,
       t.IsActive,t.CreatedUtc,COALESCE(t.UpdatedUtc,t.CreatedUtc) UpdatedUtc,t.RowVer,
       v.MessageTemplateVersionId,v.VersionNo
FROM dbo.MessageTemplate t
OUTER APPLY(
  SELECT TOP(1) MessageTemplateVersionId,VersionNo
  FROM dbo.MessageTemplateVersion x
  WHERE x.MessageTemplateId=t.MessageTemplateId
  ORDER BY VersionNo DESC
) v
ORDER BY COALESCE(t.DisplayName,t.TemplateCode),t.MessageTemplateId;
""";
        var list=new List<MessageTemplateListItem>();
        using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new(Convert.ToInt64(r["MessageTemplateId"]),Convert.ToString(r["TemplateCode"])??"",Convert.ToString(r["DisplayName"])??"",
                Convert.ToBoolean(r["IsActive"]),r["VersionNo"] is DBNull?0:Convert.ToInt32(r["VersionNo"]),
                r["MessageTemplateVersionId"] is DBNull?0:Convert.ToInt64(r["MessageTemplateVersionId"]),
                Convert.ToDateTime(r["CreatedUtc"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"]));
        return list;
    }

    /// <summary>
    /// Finds the header by loading the full template list and filtering it in memory. An unknown id
    /// returns null before a second connection is opened. Versions and assignments are then read
    /// with two commands on one connection, each reader closed before the next command runs.
    /// </summary>
    public async Task<MessageTemplateDetails?> ReadDetailsAsync(long id,CancellationToken ct)
    {
        var templates=await ReadTemplatesAsync(ct).ConfigureAwait(false);
        var head=templates.FirstOrDefault(x=>x.MessageTemplateId==id); if(head is null) return null;
        using var c=await factory.OpenAsync(ct).ConfigureAwait(false);
        var versions=new List<MessageTemplateVersionItem>();
        using(var cmd=c.CreateCommand())
        {
            var p=dialect.Marker("Id",0);
            cmd.CommandText="SELECT MessageTemplateVersionId,MessageTemplateId,VersionNo,TemplateText,CreatedUtc\r\n"+
                            "FROM dbo.MessageTemplateVersion WHERE MessageTemplateId="+p+" ORDER BY VersionNo DESC;";
            dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);
            using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while(await r.ReadAsync(ct).ConfigureAwait(false))
                versions.Add(new(Convert.ToInt64(r["MessageTemplateVersionId"]),id,Convert.ToInt32(r["VersionNo"]),
                    Convert.ToString(r["TemplateText"])??"",Convert.ToDateTime(r["CreatedUtc"])));
        }
        // Assignments are matched to the template through their version, so assignments of every
        // version appear. LEFT JOINs leave the account and group names null when the ids are null.
        // Enabled rows come first, then higher priority, then newer ids.
        var assignments=new List<TemplateAssignmentItem>();
        using(var cmd=c.CreateCommand())
        {
            var p=dialect.Marker("Id",0);
            cmd.CommandText="SELECT a.TemplateAssignmentId,a.OperationCode,a.NotificationAccountId,n.AccountName,\r\n"+
                            "       a.WhatsAppGroupId,g.GroupName,a.MessageTemplateVersionId,v.VersionNo,\r\n"+
                            "       a.Priority,a.IsEnabled,a.CreatedUtc,COALESCE(a.UpdatedUtc,a.CreatedUtc) UpdatedUtc,a.RowVer\r\n"+
                            "FROM dbo.TemplateAssignment a\r\n"+
                            "INNER JOIN dbo.MessageTemplateVersion v ON v.MessageTemplateVersionId=a.MessageTemplateVersionId\r\n"+
                            "LEFT JOIN dbo.NotificationAccount n ON n.NotificationAccountId=a.NotificationAccountId\r\n"+
                            "LEFT JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=a.WhatsAppGroupId\r\n"+
                            "WHERE v.MessageTemplateId="+p+"\r\nORDER BY a.IsEnabled DESC,a.Priority DESC,a.TemplateAssignmentId DESC;";
            dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);
            using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while(await r.ReadAsync(ct).ConfigureAwait(false))
                assignments.Add(new(Convert.ToInt64(r["TemplateAssignmentId"]),Convert.ToString(r["OperationCode"])??"",
                    r["NotificationAccountId"] is DBNull?null:Convert.ToInt64(r["NotificationAccountId"]),r["AccountName"] is DBNull?null:Convert.ToString(r["AccountName"]),
                    r["WhatsAppGroupId"] is DBNull?null:Convert.ToInt64(r["WhatsAppGroupId"]),r["GroupName"] is DBNull?null:Convert.ToString(r["GroupName"]),
                    Convert.ToInt64(r["MessageTemplateVersionId"]),Convert.ToInt32(r["VersionNo"]),Convert.ToInt32(r["Priority"]),
                    Convert.ToBoolean(r["IsEnabled"]),Convert.ToDateTime(r["CreatedUtc"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"]));
        }
        return new(head,versions,assignments);
    }

    /// <summary>
    /// Both inputs are validated before any connection opens. The code is stored trimmed, and a
    /// blank display name falls back to that trimmed code. For example, code " ORDER_OK " with no
    /// name stores "ORDER_OK" for both.
    /// </summary>
    public async Task<TemplateMutationResult> CreateTemplateAsync(CreateMessageTemplateCommand x,CancellationToken ct)
    {
        ValidateCode(x.TemplateCode);ValidateText(x.InitialText);
        using var c=await factory.OpenAsync(ct).ConfigureAwait(false);using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        try
        {
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
            var code=dialect.Marker("Code",0);var name=dialect.Marker("Name",1);
            // UPDLOCK,HOLDLOCK keeps the lock on the looked-up code until commit. A concurrent
            // create of the same code therefore waits and then sees the row. A NULL result means
            // the code already exists; otherwise the new identity is returned.
            cmd.CommandText=$$"""
IF EXISTS(SELECT 1 FROM dbo.MessageTemplate WITH(UPDLOCK,HOLDLOCK) WHERE TemplateCode={{code}})
  SELECT CAST(NULL AS bigint);
ELSE BEGIN
  INSERT dbo.MessageTemplate(TemplateCode,DisplayName,IsActive,CreatedUtc,UpdatedUtc)
  VALUES({{code}},{{name}},1,SYSUTCDATETIME(),SYSUTCDATETIME());
  SELECT CAST(SCOPE_IDENTITY() AS bigint);
END
""";
            dialect.AddParameter(cmd,"Code",0,DbType.String,x.TemplateCode.Trim());
            dialect.AddParameter(cmd,"Name",1,DbType.String,string.IsNullOrWhiteSpace(x.DisplayName)?x.TemplateCode.Trim():x.DisplayName.Trim());
            var raw=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);if(raw is null or DBNull){await tx.RollbackAsync(ct);return new(false,false,null,null,"TEMPLATE_CODE_EXISTS");}
            // The first version is always number 1 and is written in the same transaction. A
            // committed template therefore always has at least one version.
            var id=Convert.ToInt64(raw);await InsertVersionAsync(c,tx,id,1,x.InitialText,ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);return new(true,false,id,null,null);
        }catch{await tx.RollbackAsync(ct);throw;}
    }

    /// <summary>
    /// The next version number is the current maximum plus one, or 1 when none exist; existing 1, 2
    /// and 3 yield 4. The locked read holds its range until commit, so two concurrent callers
    /// cannot get the same number. The template's UpdatedUtc is then touched, and the new version
    /// id is returned in the result's id slot.
    /// </summary>
    public async Task<TemplateMutationResult> CreateVersionAsync(CreateTemplateVersionCommand x,CancellationToken ct)
    {
        ValidateText(x.TemplateText);
        using var c=await factory.OpenAsync(ct).ConfigureAwait(false);using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        try
        {
            int n;using(var cmd=c.CreateCommand()){cmd.Transaction=tx;var p=dialect.Marker("Id",0);cmd.CommandText="SELECT ISNULL(MAX(VersionNo),0)+1 FROM dbo.MessageTemplateVersion WITH(UPDLOCK,HOLDLOCK)\r\nWHERE MessageTemplateId="+p+";";dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.MessageTemplateId);n=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));}
            var versionId=await InsertVersionAsync(c,tx,x.MessageTemplateId,n,x.TemplateText,ct).ConfigureAwait(false);
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;var p=dialect.Marker("Id",0);cmd.CommandText="UPDATE dbo.MessageTemplate SET UpdatedUtc=SYSUTCDATETIME() WHERE MessageTemplateId="+p+";";dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.MessageTemplateId);await cmd.ExecuteNonQueryAsync(ct);}
            await tx.CommitAsync(ct);return new(true,false,versionId,null,null);
        }catch{await tx.RollbackAsync(ct);throw;}
    }

    /// <summary>
    /// Inserts an enabled assignment unless an enabled one already exists for the same trimmed
    /// operation code, account and group. A null account or group counts as equal to null. Disabled
    /// assignments never block an insert.
    /// </summary>
    public async Task<TemplateMutationResult> AssignVersionAsync(AssignTemplateVersionCommand x,CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(x.OperationCode))throw new ArgumentException("OperationCode required.");
        using var c=await factory.OpenAsync(ct).ConfigureAwait(false);using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        try
        {
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
            var vp=dialect.Marker("VersionId",0);var op=dialect.Marker("Operation",1);var ap=dialect.Marker("AccountId",2);var gp=dialect.Marker("GroupId",3);var pp=dialect.Marker("Priority",4);
            // Every marker has its own position, so the operation, account and group values used a
            // second time in the EXISTS check are bound again at positions 5 to 7.
            var op2=dialect.Marker("Operation2",5);var ap2=dialect.Marker("AccountId2",6);var gp2=dialect.Marker("GroupId2",7);
            cmd.CommandText=$$"""
IF EXISTS(
  SELECT 1 FROM dbo.TemplateAssignment WITH(UPDLOCK,HOLDLOCK)
  WHERE OperationCode={{op2}}
    AND ((NotificationAccountId={{ap2}}) OR (NotificationAccountId IS NULL AND {{ap2}} IS NULL))
    AND ((WhatsAppGroupId={{gp2}}) OR (WhatsAppGroupId IS NULL AND {{gp2}} IS NULL))
    AND IsEnabled=1
) SELECT CAST(NULL AS bigint);
ELSE BEGIN
  INSERT dbo.TemplateAssignment(OperationCode,NotificationAccountId,MessageTemplateVersionId,Priority,IsEnabled,CreatedUtc,WhatsAppGroupId,UpdatedUtc)
  VALUES({{op}},{{ap}},{{vp}},{{pp}},1,SYSUTCDATETIME(),{{gp}},SYSUTCDATETIME());
  SELECT CAST(SCOPE_IDENTITY() AS bigint);
END
""";
            // Missing ids are sent as DBNull so the IS NULL branches of the duplicate check can
            // match them.
            object accountValue=x.NotificationAccountId is null?DBNull.Value:x.NotificationAccountId.Value;
            object groupValue=x.WhatsAppGroupId is null?DBNull.Value:x.WhatsAppGroupId.Value;
            dialect.AddParameter(cmd,"VersionId",0,DbType.Int64,x.MessageTemplateVersionId);
            dialect.AddParameter(cmd,"Operation",1,DbType.String,x.OperationCode.Trim());dialect.AddParameter(cmd,"AccountId",2,DbType.Int64,accountValue);dialect.AddParameter(cmd,"GroupId",3,DbType.Int64,groupValue);dialect.AddParameter(cmd,"Priority",4,DbType.Int32,x.Priority);
            dialect.AddParameter(cmd,"Operation2",5,DbType.String,x.OperationCode.Trim());dialect.AddParameter(cmd,"AccountId2",6,DbType.Int64,accountValue);dialect.AddParameter(cmd,"GroupId2",7,DbType.Int64,groupValue);
            var raw=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);if(raw is null or DBNull){await tx.RollbackAsync(ct);return new(false,false,null,null,"ACTIVE_ASSIGNMENT_EXISTS");}
            await tx.CommitAsync(ct);return new(true,false,Convert.ToInt64(raw),null,null);
        }catch{await tx.RollbackAsync(ct);throw;}
    }

    public async Task<TemplateMutationResult> SwitchAssignmentAsync(SwitchTemplateAssignmentCommand x,CancellationToken ct)
    {
        // Precondition: the rowversion must be exactly 8 bytes, the size of a SQL Server
        // rowversion, and is checked before connecting. The update is a single statement with no
        // explicit transaction.
        if(x.RowVersion is null||x.RowVersion.Length!=8)throw new ArgumentException("rowversion must be 8 bytes.");
        using var c=await factory.OpenAsync(ct).ConfigureAwait(false);using var cmd=c.CreateCommand();
        var vp=dialect.Marker("VersionId",0);var ep=dialect.Marker("Enabled",1);var pp=dialect.Marker("Priority",2);
        var ip=dialect.Marker("Id",3);var rp=dialect.Marker("RowVer",4);var ep2=dialect.Marker("Enabled2",5);
        // Optimistic concurrency: the row updates only if its RowVer still equals the caller's and,
        // when it enables, no other enabled assignment has the same target. OUTPUT returns the new
        // RowVer, so zero rows (a stale or missing id, or a second enabled one) reads as null and
        // maps to Conflict.
        cmd.CommandText=$$"""
UPDATE dbo.TemplateAssignment
SET MessageTemplateVersionId={{vp}},IsEnabled={{ep}},Priority={{pp}},UpdatedUtc=SYSUTCDATETIME()
OUTPUT inserted.RowVer
WHERE TemplateAssignmentId={{ip}} AND RowVer={{rp}}
  AND ({{ep2}}=0 OR NOT EXISTS(SELECT 1 FROM dbo.TemplateAssignment other WITH(UPDLOCK,HOLDLOCK)
    WHERE other.TemplateAssignmentId<>TemplateAssignment.TemplateAssignmentId AND other.IsEnabled=1 AND other.OperationCode=TemplateAssignment.OperationCode
    AND ((other.NotificationAccountId=TemplateAssignment.NotificationAccountId) OR (other.NotificationAccountId IS NULL AND TemplateAssignment.NotificationAccountId IS NULL))
    AND ((other.WhatsAppGroupId=TemplateAssignment.WhatsAppGroupId) OR (other.WhatsAppGroupId IS NULL AND TemplateAssignment.WhatsAppGroupId IS NULL))));
""";
        dialect.AddParameter(cmd,"VersionId",0,DbType.Int64,x.MessageTemplateVersionId);
        dialect.AddParameter(cmd,"Enabled",1,DbType.Boolean,x.IsEnabled);
        dialect.AddParameter(cmd,"Priority",2,DbType.Int32,x.Priority);
        dialect.AddParameter(cmd,"Id",3,DbType.Int64,x.TemplateAssignmentId);
        dialect.AddParameter(cmd,"RowVer",4,DbType.Binary,x.RowVersion);
        dialect.AddParameter(cmd,"Enabled2",5,DbType.Boolean,x.IsEnabled);
        object? raw=await cmd.ExecuteScalarAsync(ct);
        // On success the result carries the unchanged assignment id and the new RowVer, which the
        // caller must send on its next switch.
        return raw is null or DBNull?TemplateMutationResult.Conflict():new(true,false,x.TemplateAssignmentId,(byte[])raw,null);
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and does not commit. It returns the identity
    /// of the new version row.
    /// </summary>
    private async Task<long> InsertVersionAsync(DbConnection c,DbTransaction tx,long templateId,int versionNo,string text,CancellationToken ct)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;var id=dialect.Marker("Id",0);var no=dialect.Marker("No",1);var t=dialect.Marker("Text",2);
        cmd.CommandText=$"""
INSERT dbo.MessageTemplateVersion(MessageTemplateId,VersionNo,TemplateText,CreatedUtc)
VALUES({id},{no},{t},SYSUTCDATETIME());
SELECT CAST(SCOPE_IDENTITY() AS bigint);
""";
        dialect.AddParameter(cmd,"Id",0,DbType.Int64,templateId);dialect.AddParameter(cmd,"No",1,DbType.Int32,versionNo);dialect.AddParameter(cmd,"Text",2,DbType.String,text);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }
    /// <summary>
    /// Length is measured after trimming, which matches the trimmed value that gets stored, so
    /// surrounding spaces do not count toward the 100-character limit.
    /// </summary>
    private static void ValidateCode(string? s){if(string.IsNullOrWhiteSpace(s)||s.Trim().Length>100)throw new ArgumentException("TemplateCode required and <=100.");}
    /// <summary>
    /// Blank text is rejected. The text is then checked by the token validator, and the message
    /// lists every unknown token. The text itself is stored untrimmed.
    /// </summary>
    private static void ValidateText(string? s){if(string.IsNullOrWhiteSpace(s))throw new ArgumentException("Template text required.");var v=MessageTemplateTokenValidator.Validate(s);if(!v.IsValid)throw new ArgumentException("Unknown template token(s): "+string.Join(", ",v.UnknownTokens));}
}
