/*
 * Stores, lists and resolves document templates in SQL Server tables. ReadAsync lists each
 * template with the version that its newest assignment points to. SaveNewVersionAsync creates or
 * updates a template, appends a new active version, repoints the report's assignment and writes an
 * audit row, all in one serializable transaction. ResolveAsync returns the parsed definition
 * assigned to a report code. Every save changes what both readers return, and every parameter goes
 * through Add, which rewrites named markers into positional ones when the dialect uses "?".
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class DocumentTemplateManagementStore:IDocumentTemplateManagementStore,IDocumentTemplateResolver
{
    private ISqlConnectionFactory connectionFactory;private ISqlCommandDialect commandDialect;
    public DocumentTemplateManagementStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect){connectionFactory=factory;commandDialect=dialect;}
    /// <summary>
    /// OUTER APPLY picks one assignment per template, newest UpdatedUtc first, with the higher
    /// assignment id breaking ties. A template with no assignment still appears, with null version,
    /// report and definition. RowVer is read as raw bytes, the form the update path compares
    /// against.
    /// </summary>
    public async Task<IReadOnlyList<DocumentTemplateCatalogItem>> ReadAsync(CancellationToken ct)
    { using DbConnection c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false);using DbCommand cmd=c.CreateCommand();cmd.CommandText="SELECT t.DocumentTemplateId,t.TemplateCode,t.DisplayName,t.IsEnabled,t.RowVer,\r\n       v.DocumentTemplateVersionId,v.VersionNo,v.DefinitionText,a.ReportCode\r\nFROM dbo.DocumentTemplate t\r\nOUTER APPLY(\r\n  SELECT TOP(1) x.ReportCode,x.DocumentTemplateVersionId\r\n  FROM dbo.DocumentTemplateAssignment x\r\n  INNER JOIN dbo.DocumentTemplateVersion xv ON xv.DocumentTemplateVersionId=x.DocumentTemplateVersionId\r\n  WHERE xv.DocumentTemplateId=t.DocumentTemplateId\r\n  ORDER BY x.UpdatedUtc DESC,x.DocumentTemplateAssignmentId DESC\r\n) a\r\nLEFT JOIN dbo.DocumentTemplateVersion v ON v.DocumentTemplateVersionId=a.DocumentTemplateVersionId\r\nORDER BY t.DisplayName,t.DocumentTemplateId;";var list=new List<DocumentTemplateCatalogItem>();using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(new DocumentTemplateCatalogItem(Convert.ToInt64(r["DocumentTemplateId"]),Convert.ToString(r["TemplateCode"])??"",Convert.ToString(r["DisplayName"])??"",Convert.ToBoolean(r["IsEnabled"]),r["DocumentTemplateVersionId"] is DBNull?null:Convert.ToInt64(r["DocumentTemplateVersionId"]),r["VersionNo"] is DBNull?null:Convert.ToInt32(r["VersionNo"]),r["ReportCode"] is DBNull?null:Convert.ToString(r["ReportCode"]),r["DefinitionText"] is DBNull?null:Convert.ToString(r["DefinitionText"]),(byte[])r["RowVer"]));return list;}

    /// <summary>
    /// Validation and definition parsing run before a connection opens, so a bad command throws
    /// without touching the database. Serializable isolation, together with the locks taken in
    /// NextVersionAsync, stops two concurrent saves of one template from getting the same version
    /// number.
    /// </summary>
    public async Task<DocumentTemplateMutationResult> SaveNewVersionAsync(SaveDocumentTemplateVersionCommand x,CancellationToken ct)
    { Validate(x);DocumentDesignerDefinitionCodec.ParseAndValidate(x.DefinitionText);using DbConnection c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false);using DbTransaction tx=c.BeginTransaction(IsolationLevel.Serializable);long templateId;
      // A null id creates a template. A failure whose message names the unique code index becomes
      // a TEMPLATE_CODE_EXISTS result, and any other exception propagates.
      if(x.DocumentTemplateId is null)
      {using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT dbo.DocumentTemplate(TemplateCode,DisplayName,IsEnabled,CreatedUtc,UpdatedUtc) VALUES(@code,@name,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);";Add(cmd,"@code",DbType.String,x.TemplateCode.Trim());Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);
        try{templateId=Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}catch(Exception ex) when(ex.Message.IndexOf("UX_DocumentTemplate_Code",StringComparison.OrdinalIgnoreCase)>=0){tx.Rollback();return new DocumentTemplateMutationResult(false,false,null,null,null,"TEMPLATE_CODE_EXISTS");}}
      else
      {
        // The update matches id, code and RowVer together, so a changed row, a wrong id or a
        // different code all give zero rows. TemplateCode itself is never rewritten.
        var expected=x.ExpectedTemplateRowVersion;if(expected==null||expected.Length==0)throw new ArgumentException("Expected template row version is required.");
        using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.DocumentTemplate SET DisplayName=@name,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME() WHERE DocumentTemplateId=@id AND TemplateCode=@code AND RowVer=@rv;SELECT @@ROWCOUNT;";Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);Add(cmd,"@id",DbType.Int64,x.DocumentTemplateId.Value);Add(cmd,"@code",DbType.String,x.TemplateCode.Trim());Add(cmd,"@rv",DbType.Binary,x.ExpectedTemplateRowVersion);
        // Any count other than 1 rolls back and returns CONCURRENCY_CONFLICT, with the second flag
        // true and the template id echoed.
        if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1){tx.Rollback();return new DocumentTemplateMutationResult(false,true,x.DocumentTemplateId,null,null,"CONCURRENCY_CONFLICT");}templateId=x.DocumentTemplateId.Value;
      }
      int version=await NextVersionAsync(c,tx,templateId,ct).ConfigureAwait(false);
      // Clearing every active version before the insert leaves the new version as the template's
      // only active one.
      using(DbCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.DocumentTemplateVersion SET IsActive=0 WHERE DocumentTemplateId=@id AND IsActive=1;";Add(cmd,"@id",DbType.Int64,templateId);await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
      // The hash is SHA-256 over the UTF-8 bytes of the same trimmed text that is stored. Null
      // notes become DBNull, while whitespace-only notes trim to an empty string.
      long versionId;using(DbCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT dbo.DocumentTemplateVersion(DocumentTemplateId,VersionNo,DefinitionText,DefinitionHash,PackageVersion,IsActive,CreatedUtc,CreatedBy,ChangeNotes) VALUES(@template,@version,@definition,@hash,1,1,SYSUTCDATETIME(),@operator,@notes);SELECT CAST(SCOPE_IDENTITY() AS bigint);";Add(cmd,"@template",DbType.Int64,templateId);Add(cmd,"@version",DbType.Int32,version);Add(cmd,"@definition",DbType.String,x.DefinitionText.Trim());Add(cmd,"@hash",DbType.Binary,Sha256(Encoding.UTF8.GetBytes(x.DefinitionText.Trim())));Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());Add(cmd,"@notes",DbType.String,(object?)x.ChangeNotes?.Trim()??DBNull.Value);versionId=Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}
      // This is an update-then-insert upsert keyed by the trimmed report code: zero updated rows
      // means no assignment exists, so one is inserted. A report already assigned elsewhere is
      // moved to this new version.
      using(DbCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.DocumentTemplateAssignment SET DocumentTemplateVersionId=@version,UpdatedBy=@operator,UpdatedUtc=SYSUTCDATETIME() WHERE ReportCode=@report;SELECT @@ROWCOUNT;";Add(cmd,"@version",DbType.Int64,versionId);Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());Add(cmd,"@report",DbType.String,x.ReportCode.Trim());if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))==0)
      {using(DbCommand insert=c.CreateCommand()){insert.Transaction=tx;insert.CommandText="INSERT dbo.DocumentTemplateAssignment(ReportCode,DocumentTemplateVersionId,UpdatedBy,UpdatedUtc) VALUES(@report,@version,@operator,SYSUTCDATETIME());";Add(insert,"@report",DbType.String,x.ReportCode.Trim());Add(insert,"@version",DbType.Int64,versionId);Add(insert,"@operator",DbType.String,x.OperatorName.Trim());await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}}}
      // EntityId is stored as an invariant-culture string. The metadata reads, for example,
      // "Template=Inv_1;Report=R1;Version=3".
      using(DbCommand cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,SafeMetadata,CreatedUtc) VALUES(N'DocumentTemplateVersionCreated',N'DocumentTemplateVersion',@id,@operator,@metadata,SYSUTCDATETIME());";Add(cmd,"@id",DbType.String,versionId.ToString(CultureInfo.InvariantCulture));Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());Add(cmd,"@metadata",DbType.String,$"Template={x.TemplateCode.Trim()};Report={x.ReportCode.Trim()};Version={version}");await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
      // Commit happens only after all writes; an exception before this disposes the transaction
      // uncommitted.
      tx.Commit();return new(true,false,templateId,versionId,version,null);
    }

    /// <summary>
    /// The public overload checks the code and opens its own connection. The internal overload
    /// takes an open connection and an optional transaction, so a caller can resolve inside its own
    /// transaction.
    /// </summary>
    public async Task<ResolvedDocumentTemplate?> ResolveAsync(string reportCode,CancellationToken ct){if(string.IsNullOrWhiteSpace(reportCode))throw new ArgumentException("Report code required.");using DbConnection c=await connectionFactory.OpenAsync(ct).ConfigureAwait(false);return await ResolveAsync(c,null,reportCode,ct).ConfigureAwait(false);}
    /// <summary>
    /// Marker and AddParameter use the same name and index, so the query works in either marker
    /// style. Disabled templates yield no row, and only the first row is read.
    /// </summary>
    internal async Task<ResolvedDocumentTemplate?> ResolveAsync(DbConnection c,DbTransaction? tx,string reportCode,CancellationToken ct){using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;var marker=commandDialect.Marker("Report",0);cmd.CommandText="SELECT v.DocumentTemplateVersionId,v.VersionNo,v.DefinitionText FROM dbo.DocumentTemplateAssignment a INNER JOIN dbo.DocumentTemplateVersion v ON v.DocumentTemplateVersionId=a.DocumentTemplateVersionId INNER JOIN dbo.DocumentTemplate t ON t.DocumentTemplateId=v.DocumentTemplateId WHERE a.ReportCode="+marker+" AND t.IsEnabled=1;";commandDialect.AddParameter(cmd,"Report",0,DbType.String,reportCode.Trim());using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
      // The stored text is parsed and validated again on every resolve, so text that no longer
      // passes throws here; a null text is treated as "".
      if(!await r.ReadAsync(ct).ConfigureAwait(false))return null;return new(Convert.ToInt64(r[0]),Convert.ToInt32(r[1]),DocumentDesignerDefinitionCodec.ParseAndValidate(Convert.ToString(r[2])??""));}
    /// <summary>
    /// ISNULL(MAX)+1 gives 1 for a template with no versions, and 3 after versions 1 and 2. UPDLOCK
    /// with HOLDLOCK keeps the range locked until the transaction ends.
    /// </summary>
    private async Task<int> NextVersionAsync(DbConnection c,DbTransaction tx,long id,CancellationToken ct){using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT ISNULL(MAX(VersionNo),0)+1 FROM dbo.DocumentTemplateVersion WITH(UPDLOCK,HOLDLOCK) WHERE DocumentTemplateId=@id;";Add(cmd,"@id",DbType.Int64,id);return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}
    /// <summary>
    /// The pattern needs a Latin letter plus 2 to 119 letters, digits, underscores, dots or
    /// hyphens, so 3 to 120 characters: "ab" fails and "Inv_1" passes. The checks run on untrimmed
    /// values, so a leading space in the template code fails the pattern.
    /// </summary>
    private static void Validate(SaveDocumentTemplateVersionCommand x){if(string.IsNullOrWhiteSpace(x.TemplateCode)||!Regex.IsMatch(x.TemplateCode,"^[A-Za-z][A-Za-z0-9_.-]{2,119}$"))throw new ArgumentException("Template code must be a stable Latin identifier.");if(string.IsNullOrWhiteSpace(x.ReportCode)||x.ReportCode.Length>120)throw new ArgumentException("Report code is required.");if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))throw new ArgumentException("Template name and operator are required.");}
    /// <summary>
    /// When the probe returns "?", every occurrence of the name, ending at a word boundary, becomes
    /// "?". One parameter per occurrence is appended, named p0, p1 and so on by count. Binding is
    /// then positional, so Add calls must follow the order in which the markers appear in the SQL.
    /// Otherwise a single named parameter is added.
    /// </summary>
    private void Add(DbCommand cmd,string name,DbType type,object value){if(commandDialect.Marker("Probe",0)=="?")
    {var pattern=Regex.Escape(name)+"\\b";var occurrences=Regex.Matches(cmd.CommandText,pattern).Count;cmd.CommandText=Regex.Replace(cmd.CommandText,pattern,"?");for(var i=0;i<occurrences;i++){var positionalParameter=cmd.CreateParameter();positionalParameter.ParameterName="p"+cmd.Parameters.Count;positionalParameter.DbType=type;positionalParameter.Value=value;cmd.Parameters.Add(positionalParameter);}return;}var p=cmd.CreateParameter();p.ParameterName=name;p.DbType=type;p.Value=value;cmd.Parameters.Add(p);}
    /// <summary>
    /// Returns the 32-byte SHA-256 digest of the given bytes.
    /// </summary>
    private static byte[] Sha256(byte[] value){using var h=SHA256.Create();return h.ComputeHash(value);}
}
