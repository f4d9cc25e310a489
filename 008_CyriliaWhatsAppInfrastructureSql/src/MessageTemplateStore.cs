/*
 * Reads and changes message templates, their numbered versions and the assignments that bind a
 * version to an operation code with an optional account and group, using SQL Server statements
 * whose parameter markers come from the injected dialect. Reads return flat list items, or a
 * details bundle built from three queries. Writes validate their input first. Except for the
 * assignment switch, each write then runs in a serializable transaction that is rolled back on any
 * exception. Create and assign take UPDLOCK,HOLDLOCK on the rows they check, so a concurrent
 * caller with the same code or target waits instead of inserting a duplicate. Expected clashes
 * come back as unsuccessful results with an error code rather than as exceptions.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Templates;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Holds no state beyond the two injected collaborators; each public call opens and disposes its
/// own connection.
/// </summary>
public sealed class MessageTemplateStore:IMessageTemplateStore
{
    private ISqlConnectionFactory _factory;
    private ISqlCommandDialect _dialect;
    public MessageTemplateStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect)
    {
        _factory=factory;
        _dialect=dialect;
    }
    /// <summary>
    /// Returns one item per template, ordered by shown name and then id. OUTER APPLY picks the
    /// highest VersionNo, and a template with no versions still appears with 0 for both version
    /// fields. DisplayName falls back to TemplateCode and UpdatedUtc to CreatedUtc, so neither is
    /// null in the result.
    /// </summary>
    public async Task<IReadOnlyList<MessageTemplateListItem>> ReadTemplatesAsync(CancellationToken ct)
    {
        using var c=await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT t.MessageTemplateId,t.TemplateCode,COALESCE(t.DisplayName,t.TemplateCode) DisplayName,\r\n       t.IsActive,t.CreatedUtc,COALESCE(t.UpdatedUtc,t.CreatedUtc) UpdatedUtc,t.RowVer,\r\n       v.MessageTemplateVersionId,v.VersionNo\r\nFROM dbo.MessageTemplate t\r\nOUTER APPLY(\r\n  SELECT TOP(1) MessageTemplateVersionId,VersionNo\r\n  FROM dbo.MessageTemplateVersion x\r\n  WHERE x.MessageTemplateId=t.MessageTemplateId\r\n  ORDER BY VersionNo DESC\r\n) v\r\nORDER BY COALESCE(t.DisplayName,t.TemplateCode),t.MessageTemplateId;";
        var list=new List<MessageTemplateListItem>();
        using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(new(Convert.ToInt64(r["MessageTemplateId"]),Convert.ToString(r["TemplateCode"])??"",Convert.ToString(r["DisplayName"])??"",Convert.ToBoolean(r["IsActive"]),r["VersionNo"] is DBNull?0:Convert.ToInt32(r["VersionNo"]),r["MessageTemplateVersionId"] is DBNull?0:Convert.ToInt64(r["MessageTemplateVersionId"]),Convert.ToDateTime(r["CreatedUtc"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"]));
        return list;
    }
    public async Task<MessageTemplateDetails?> ReadDetailsAsync(long id,CancellationToken ct)
    {
        // Reuses the full list query and filters in memory for the head row, so an unknown id
        // returns null before any further query. That list call opens and closes its own
        // connection before this method opens another.
        var all=await ReadTemplatesAsync(ct).ConfigureAwait(false);var head=all.FirstOrDefault(x=>x.MessageTemplateId==id);if(head is null)return null;
        using var c=await _factory.OpenAsync(ct).ConfigureAwait(false);
        var versions=new List<MessageTemplateVersionItem>();
        using(var cmd=c.CreateCommand())
        {
            // Versions come newest first; the template id in each item is taken from the argument,
            // not read from the row.
            cmd.CommandText="SELECT MessageTemplateVersionId,MessageTemplateId,VersionNo,TemplateText,CreatedUtc\r\nFROM dbo.MessageTemplateVersion WHERE MessageTemplateId="+_dialect.Marker("Id",0)+" ORDER BY VersionNo DESC;";
            // The name and index match those given to Marker in the text above; each command binds
            // its own parameter.
            _dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);
            using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while(await r.ReadAsync(ct).ConfigureAwait(false))versions.Add(new(Convert.ToInt64(r["MessageTemplateVersionId"]),id,Convert.ToInt32(r["VersionNo"]),Convert.ToString(r["TemplateText"])??"",Convert.ToDateTime(r["CreatedUtc"])));
        }
        var assignments=new List<TemplateAssignmentItem>();
        using(var cmd=c.CreateCommand())
        {
            // The INNER JOIN limits assignments to those whose version belongs to this template.
            // The LEFT JOINs leave AccountName or GroupName null when the id is null or has no
            // matching row. Enabled rows come first, then higher Priority, then newer assignments.
            cmd.CommandText="SELECT a.TemplateAssignmentId,a.OperationCode,a.NotificationAccountId,n.AccountName,\r\n       a.WhatsAppGroupId,g.GroupName,a.MessageTemplateVersionId,v.VersionNo,\r\n       a.Priority,a.IsEnabled,a.CreatedUtc,COALESCE(a.UpdatedUtc,a.CreatedUtc) UpdatedUtc,a.RowVer\r\nFROM dbo.TemplateAssignment a\r\nINNER JOIN dbo.MessageTemplateVersion v ON v.MessageTemplateVersionId=a.MessageTemplateVersionId\r\nLEFT JOIN dbo.NotificationAccount n ON n.NotificationAccountId=a.NotificationAccountId\r\nLEFT JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId=a.WhatsAppGroupId\r\nWHERE v.MessageTemplateId="+_dialect.Marker("Id",0)+"\r\nORDER BY a.IsEnabled DESC,a.Priority DESC,a.TemplateAssignmentId DESC;";
            _dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);
            using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while(await r.ReadAsync(ct).ConfigureAwait(false))assignments.Add(new(Convert.ToInt64(r["TemplateAssignmentId"]),Convert.ToString(r["OperationCode"])??"",r["NotificationAccountId"] is DBNull?null:(long?)Convert.ToInt64(r["NotificationAccountId"]),r["AccountName"] is DBNull?null:Convert.ToString(r["AccountName"]),r["WhatsAppGroupId"] is DBNull?null:(long?)Convert.ToInt64(r["WhatsAppGroupId"]),r["GroupName"] is DBNull?null:Convert.ToString(r["GroupName"]),Convert.ToInt64(r["MessageTemplateVersionId"]),Convert.ToInt32(r["VersionNo"]),Convert.ToInt32(r["Priority"]),Convert.ToBoolean(r["IsEnabled"]),Convert.ToDateTime(r["CreatedUtc"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"]));
        }
        return new(head,versions,assignments);
    }
    /// <summary>
    /// The template and its version 1 are inserted in one transaction, so a template never commits
    /// without a first version. The code is trimmed before the check and the insert, and a blank
    /// DisplayName falls back to that trimmed code. For example, code ' ORDER_OK ' with no name
    /// stores 'ORDER_OK' in both columns.
    /// </summary>
    public async Task<TemplateMutationResult> CreateTemplateAsync(CreateMessageTemplateCommand x,CancellationToken ct)
    {
        ValidateCode(x.TemplateCode);ValidateText(x.InitialText);
        using var c=await _factory.OpenAsync(ct).ConfigureAwait(false);using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        try{
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
            var p1=_dialect.Marker("Code",0);var p2=_dialect.Marker("Name",1);
            // The batch yields NULL when the code exists and the new identity otherwise. The lock
            // taken by UPDLOCK,HOLDLOCK under serializable isolation blocks a second caller with
            // the same code until this transaction ends.
            cmd.CommandText=$"IF EXISTS(SELECT 1 FROM dbo.MessageTemplate WITH(UPDLOCK,HOLDLOCK) WHERE TemplateCode={p1})\r\n  SELECT CAST(NULL AS bigint);\r\nELSE BEGIN\r\n  INSERT dbo.MessageTemplate(TemplateCode,DisplayName,IsActive,CreatedUtc,UpdatedUtc)\r\n  VALUES({p1},{p2},1,SYSUTCDATETIME(),SYSUTCDATETIME());\r\n  SELECT CAST(SCOPE_IDENTITY() AS bigint);\r\nEND";
            _dialect.AddParameter(cmd,"Code",0,DbType.String,x.TemplateCode.Trim());
            _dialect.AddParameter(cmd,"Name",1,DbType.String,string.IsNullOrWhiteSpace(x.DisplayName)?x.TemplateCode.Trim():x.DisplayName.Trim());
            var v=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // An existing code is reported as a failed result carrying TEMPLATE_CODE_EXISTS, not
            // as an exception.
            if(v is null or DBNull){await tx.RollbackAsync(ct);return new(false,false,null,null,"TEMPLATE_CODE_EXISTS");}
            long id=Convert.ToInt64(v);
            await InsertVersionAsync(c,tx,id,1,x.InitialText,ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);return new(true,false,id,null,null);
        }catch{await tx.RollbackAsync(ct);throw;}
    }
    /// <summary>
    /// The next version number is computed inside the transaction as the current maximum plus one,
    /// so numbers run 1, 2, 3 per template. A template with no versions gets 1, because ISNULL
    /// turns the empty MAX into 0. The template's UpdatedUtc is touched in the same transaction,
    /// and the result carries the new version id.
    /// </summary>
    public async Task<TemplateMutationResult> CreateVersionAsync(CreateTemplateVersionCommand x,CancellationToken ct)
    {
        ValidateText(x.TemplateText);
        using var c=await _factory.OpenAsync(ct).ConfigureAwait(false);using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        try{
            int next;
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                // UPDLOCK,HOLDLOCK keep the read rows and their range locked until commit, so two
                // concurrent callers cannot compute the same number. For example, with versions 1
                // and 2 stored, both would otherwise get 3.
                cmd.CommandText="SELECT ISNULL(MAX(VersionNo),0)+1 FROM dbo.MessageTemplateVersion WITH(UPDLOCK,HOLDLOCK)\r\nWHERE MessageTemplateId="+_dialect.Marker("Id",0)+";";
                _dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.MessageTemplateId);
                next=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }
            var versionId=await InsertVersionAsync(c,tx,x.MessageTemplateId,next,x.TemplateText,ct).ConfigureAwait(false);
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="UPDATE dbo.MessageTemplate SET UpdatedUtc=SYSUTCDATETIME() WHERE MessageTemplateId="+_dialect.Marker("Id",0)+";";
                _dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.MessageTemplateId);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);return new(true,false,versionId,null,null);
        }catch{await tx.RollbackAsync(ct);throw;}
    }
    /// <summary>
    /// Inserts a new enabled assignment unless an enabled one already exists for the same trimmed
    /// operation code, account and group; disabled rows never block. The result carries the new
    /// assignment id, or ACTIVE_ASSIGNMENT_EXISTS with nothing written.
    /// </summary>
    public async Task<TemplateMutationResult> AssignVersionAsync(AssignTemplateVersionCommand x,CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(x.OperationCode))throw new ArgumentException("OperationCode required.");
        using var c=await _factory.OpenAsync(ct).ConfigureAwait(false);using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        try{
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
            var pv=_dialect.Marker("VersionId",0);var po=_dialect.Marker("Operation",1);var pa=_dialect.Marker("AccountId",2);var pg=_dialect.Marker("GroupId",3);var pp=_dialect.Marker("Priority",4);
            // The existence check reads the second set of markers and the insert reads the first;
            // both sets are bound to the same values below.
            var po2=_dialect.Marker("Operation2",5);var pa2=_dialect.Marker("AccountId2",6);var pg2=_dialect.Marker("GroupId2",7);
            // The account and group tests treat NULL as equal to NULL. For example, operation X
            // with account 5 and group NULL matches an enabled row X, 5, NULL but not X, 5, 7.
            cmd.CommandText=$"IF EXISTS(\r\n  SELECT 1 FROM dbo.TemplateAssignment WITH(UPDLOCK,HOLDLOCK)\r\n  WHERE OperationCode={po2}\r\n    AND ((NotificationAccountId={pa2}) OR (NotificationAccountId IS NULL AND {pa2} IS NULL))\r\n    AND ((WhatsAppGroupId={pg2}) OR (WhatsAppGroupId IS NULL AND {pg2} IS NULL))\r\n    AND IsEnabled=1\r\n) SELECT CAST(NULL AS bigint);\r\nELSE BEGIN\r\n  INSERT dbo.TemplateAssignment(OperationCode,NotificationAccountId,MessageTemplateVersionId,Priority,IsEnabled,CreatedUtc,WhatsAppGroupId,UpdatedUtc)\r\n  VALUES({po},{pa},{pv},{pp},1,SYSUTCDATETIME(),{pg},SYSUTCDATETIME());\r\n  SELECT CAST(SCOPE_IDENTITY() AS bigint);\r\nEND";
            // Absent ids are bound as DBNull so the SQL compares and stores NULL.
            object account=(object?)x.NotificationAccountId??DBNull.Value,group=(object?)x.WhatsAppGroupId??DBNull.Value;
            _dialect.AddParameter(cmd,"VersionId",0,DbType.Int64,x.MessageTemplateVersionId);_dialect.AddParameter(cmd,"Operation",1,DbType.String,x.OperationCode.Trim());_dialect.AddParameter(cmd,"AccountId",2,DbType.Int64,account);_dialect.AddParameter(cmd,"GroupId",3,DbType.Int64,group);_dialect.AddParameter(cmd,"Priority",4,DbType.Int32,x.Priority);
            _dialect.AddParameter(cmd,"Operation2",5,DbType.String,x.OperationCode.Trim());_dialect.AddParameter(cmd,"AccountId2",6,DbType.Int64,account);_dialect.AddParameter(cmd,"GroupId2",7,DbType.Int64,group);
            var raw=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if(raw is null or DBNull){await tx.RollbackAsync(ct);return new(false,false,null,null,"ACTIVE_ASSIGNMENT_EXISTS");}
            await tx.CommitAsync(ct);return new(true,false,Convert.ToInt64(raw),null,null);
        }catch{await tx.RollbackAsync(ct);throw;}
    }
    public async Task<TemplateMutationResult> SwitchAssignmentAsync(SwitchTemplateAssignmentCommand x,CancellationToken ct)
    {
        // A rowversion value is 8 bytes; any other length is rejected before a connection is
        // opened.
        if(x.RowVersion is null||x.RowVersion.Length!=8)throw new ArgumentException("rowversion must be 8 bytes.");
        using var c=await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var cmd=c.CreateCommand();
        // Runs as a single UPDATE without an explicit transaction. Enabled2 carries the same value
        // as Enabled for the guard in the WHERE clause. That guard compares other rows with this
        // assignment's stored operation code, account and group, which the statement does not
        // change.
        var pv=_dialect.Marker("VersionId",0);var pe=_dialect.Marker("Enabled",1);var pp=_dialect.Marker("Priority",2);var pi=_dialect.Marker("Id",3);var pr=_dialect.Marker("RowVer",4);var pe2=_dialect.Marker("Enabled2",5);
        // The update only applies while RowVer still equals the caller's value and, when it
        // enables, while no other enabled assignment has the same target (the rule that
        // AssignVersionAsync enforces). OUTPUT returns the new RowVer. No row back means the
        // assignment changed, does not exist or would be a second enabled one; all are reported as
        // a conflict.
        cmd.CommandText=$"UPDATE dbo.TemplateAssignment\r\nSET MessageTemplateVersionId={pv},IsEnabled={pe},Priority={pp},UpdatedUtc=SYSUTCDATETIME()\r\nOUTPUT inserted.RowVer\r\nWHERE TemplateAssignmentId={pi} AND RowVer={pr}\r\n  AND ({pe2}=0 OR NOT EXISTS(SELECT 1 FROM dbo.TemplateAssignment other WITH(UPDLOCK,HOLDLOCK)\r\n    WHERE other.TemplateAssignmentId<>TemplateAssignment.TemplateAssignmentId AND other.IsEnabled=1 AND other.OperationCode=TemplateAssignment.OperationCode\r\n    AND ((other.NotificationAccountId=TemplateAssignment.NotificationAccountId) OR (other.NotificationAccountId IS NULL AND TemplateAssignment.NotificationAccountId IS NULL))\r\n    AND ((other.WhatsAppGroupId=TemplateAssignment.WhatsAppGroupId) OR (other.WhatsAppGroupId IS NULL AND TemplateAssignment.WhatsAppGroupId IS NULL))));";
        _dialect.AddParameter(cmd,"VersionId",0,DbType.Int64,x.MessageTemplateVersionId);_dialect.AddParameter(cmd,"Enabled",1,DbType.Boolean,x.IsEnabled);_dialect.AddParameter(cmd,"Priority",2,DbType.Int32,x.Priority);_dialect.AddParameter(cmd,"Id",3,DbType.Int64,x.TemplateAssignmentId);_dialect.AddParameter(cmd,"RowVer",4,DbType.Binary,x.RowVersion);_dialect.AddParameter(cmd,"Enabled2",5,DbType.Boolean,x.IsEnabled);
        var v=await cmd.ExecuteScalarAsync(ct);
        // On success the result carries the assignment id and the new RowVer, which a following
        // switch must pass as RowVersion.
        return v is null or DBNull?TemplateMutationResult.Conflict():new(true,false,x.TemplateAssignmentId,(byte[])v,null);
    }
    /// <summary>
    /// Runs on the caller's connection and transaction, so the insert commits or rolls back with
    /// the caller's other work. The caller supplies the version number and gets back the new
    /// identity. The text is stored as given, without trimming.
    /// </summary>
    private async Task<long> InsertVersionAsync(DbConnection c,DbTransaction tx,long templateId,int versionNo,string text,CancellationToken ct)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;var p1=_dialect.Marker("Id",0);var p2=_dialect.Marker("No",1);var p3=_dialect.Marker("Text",2);
        cmd.CommandText=$"INSERT dbo.MessageTemplateVersion(MessageTemplateId,VersionNo,TemplateText,CreatedUtc)\r\nVALUES({p1},{p2},{p3},SYSUTCDATETIME());\r\nSELECT CAST(SCOPE_IDENTITY() AS bigint);";
        _dialect.AddParameter(cmd,"Id",0,DbType.Int64,templateId);_dialect.AddParameter(cmd,"No",1,DbType.Int32,versionNo);_dialect.AddParameter(cmd,"Text",2,DbType.String,text);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }
    /// <summary>
    /// Length is measured after trimming, so a 102-character code with one space at each end passes
    /// as 100.
    /// </summary>
    private static void ValidateCode(string s){if(string.IsNullOrWhiteSpace(s)||s.Trim().Length>100)throw new ArgumentException("TemplateCode required and <=100.");}
    /// <summary>
    /// Blank text is rejected first; otherwise every token the validator does not recognise is
    /// listed in the exception message.
    /// </summary>
    private static void ValidateText(string s){
        if(string.IsNullOrWhiteSpace(s))throw new ArgumentException("Template text required.");
        var validation=MessageTemplateTokenValidator.Validate(s);
        if(!validation.IsValid)throw new ArgumentException("Unknown template token(s): "+string.Join(", ",validation.UnknownTokens));
    }
}
