/*
 * Stores and resolves document templates in SQL Server tables: it reads a catalog, saves a new
 * template version and resolves the template assigned to a report code. SaveNewVersionAsync works
 * inside one serializable transaction. It creates the template or updates it against a row
 * version, takes the next version number, deactivates earlier active versions and inserts the new
 * version with a SHA-256 hash. It then points the report's assignment at that version and writes
 * an audit event before committing. ResolveAsync reads the enabled template assigned to a report
 * and parses its definition. Add rewrites named parameters into positional markers when the
 * dialect uses "?".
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
public sealed class DocumentTemplateManagementStore:IDocumentTemplateManagementStore,IDocumentTemplateResolver{
 private ISqlConnectionFactory _connectionFactory;private ISqlCommandDialect _dialect;
 public DocumentTemplateManagementStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect){_connectionFactory=factory;_dialect=dialect;}
 /// <summary>
 /// Returns one row per template. OUTER APPLY picks the most recently updated assignment across any
 /// of the template's versions, with ties going to the higher assignment id. Templates without an
 /// assignment still appear, with null version, report and definition. RowVer comes back as bytes
 /// so a caller can pass it as ExpectedTemplateRowVersion on the next save.
 /// </summary>
 public async Task<IReadOnlyList<DocumentTemplateCatalogItem>> ReadAsync(CancellationToken ct){using var c=await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);using var cmd=c.CreateCommand();cmd.CommandText="""
SELECT t.DocumentTemplateId,t.TemplateCode,t.DisplayName,t.IsEnabled,t.RowVer,
       v.DocumentTemplateVersionId,v.VersionNo,v.DefinitionText,a.ReportCode
FROM dbo.DocumentTemplate t
OUTER APPLY(
  SELECT TOP(1) x.ReportCode,x.DocumentTemplateVersionId
  FROM dbo.DocumentTemplateAssignment x
  INNER JOIN dbo.DocumentTemplateVersion xv ON xv.DocumentTemplateVersionId=x.DocumentTemplateVersionId
  WHERE xv.DocumentTemplateId=t.DocumentTemplateId
  ORDER BY x.UpdatedUtc DESC,x.DocumentTemplateAssignmentId DESC
) a
LEFT JOIN dbo.DocumentTemplateVersion v ON v.DocumentTemplateVersionId=a.DocumentTemplateVersionId
ORDER BY t.DisplayName,t.DocumentTemplateId;
""";var list=new List<DocumentTemplateCatalogItem>();using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(new DocumentTemplateCatalogItem(Convert.ToInt64(r["DocumentTemplateId"]),Convert.ToString(r["TemplateCode"])??"",Convert.ToString(r["DisplayName"])??"",Convert.ToBoolean(r["IsEnabled"]),r["DocumentTemplateVersionId"] is DBNull?null:Convert.ToInt64(r["DocumentTemplateVersionId"]),r["VersionNo"] is DBNull?null:Convert.ToInt32(r["VersionNo"]),r["ReportCode"] is DBNull?null:Convert.ToString(r["ReportCode"]),r["DefinitionText"] is DBNull?null:Convert.ToString(r["DefinitionText"]),(byte[])r["RowVer"]));return list;}
 /// <summary>
 /// Input checks and definition parsing run before a connection opens, so bad input throws without
 /// touching the database; the parsed result is discarded. Serializable isolation keeps the
 /// version-number read and the later inserts consistent with other saves.
 /// </summary>
 public async Task<DocumentTemplateMutationResult> SaveNewVersionAsync(SaveDocumentTemplateVersionCommand x,CancellationToken ct){Validate(x);_=DocumentDesignerDefinitionCodec.ParseAndValidate(x.DefinitionText);using var c=await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);using var tx=c.BeginTransaction(IsolationLevel.Serializable);long templateId;
  // A new template returns its identity from SCOPE_IDENTITY. A failure whose message names
  // UX_DocumentTemplate_Code is rolled back and reported as TEMPLATE_CODE_EXISTS instead of
  // thrown; any other error propagates.
  if(x.DocumentTemplateId is null){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT dbo.DocumentTemplate(TemplateCode,DisplayName,IsEnabled,CreatedUtc,UpdatedUtc) VALUES(@code,@name,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);";Add(cmd,"@code",DbType.String,x.TemplateCode.Trim());Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);try{templateId=Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}catch(Exception ex) when(ex.Message.IndexOf("UX_DocumentTemplate_Code",StringComparison.OrdinalIgnoreCase)>=0){tx.Rollback();return new(false,false,null,null,null,"TEMPLATE_CODE_EXISTS");}}
  else{if(x.ExpectedTemplateRowVersion is not {Length:>0})throw new ArgumentException("Expected template row version is required.");using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.DocumentTemplate SET DisplayName=@name,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME() WHERE DocumentTemplateId=@id AND TemplateCode=@code AND RowVer=@rv;SELECT @@ROWCOUNT;";Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);Add(cmd,"@id",DbType.Int64,x.DocumentTemplateId.Value);Add(cmd,"@code",DbType.String,x.TemplateCode.Trim());Add(cmd,"@rv",DbType.Binary,x.ExpectedTemplateRowVersion);if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1){tx.Rollback();return new(false,true,x.DocumentTemplateId,null,null,"CONCURRENCY_CONFLICT");}templateId=x.DocumentTemplateId.Value;}
  // Existing versions 1 to 3 give 4; a template with no versions gets 1.
  int version=await NextVersionAsync(c,tx,templateId,ct).ConfigureAwait(false);
  // Clears every active flag so that only the version inserted next is active afterwards.
  using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.DocumentTemplateVersion SET IsActive=0 WHERE DocumentTemplateId=@id AND IsActive=1;";Add(cmd,"@id",DbType.Int64,templateId);await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
  // The stored text and the hashed UTF-8 bytes are both the trimmed definition. Null notes store
  // DBNull, while whitespace-only notes trim to an empty string and are stored as that.
  long versionId;using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT dbo.DocumentTemplateVersion(DocumentTemplateId,VersionNo,DefinitionText,DefinitionHash,PackageVersion,IsActive,CreatedUtc,CreatedBy,ChangeNotes) VALUES(@template,@version,@definition,@hash,1,1,SYSUTCDATETIME(),@operator,@notes);SELECT CAST(SCOPE_IDENTITY() AS bigint);";Add(cmd,"@template",DbType.Int64,templateId);Add(cmd,"@version",DbType.Int32,version);Add(cmd,"@definition",DbType.String,x.DefinitionText.Trim());Add(cmd,"@hash",DbType.Binary,Sha256(Encoding.UTF8.GetBytes(x.DefinitionText.Trim())));Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());Add(cmd,"@notes",DbType.String,x.ChangeNotes?.Trim() is {} notes?notes:(object)DBNull.Value);versionId=Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}
  // Upsert: every assignment row for the report is repointed to the new version, even one that
  // belonged to another template; only when none exist is a row inserted.
  using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.DocumentTemplateAssignment SET DocumentTemplateVersionId=@version,UpdatedBy=@operator,UpdatedUtc=SYSUTCDATETIME() WHERE ReportCode=@report;SELECT @@ROWCOUNT;";Add(cmd,"@version",DbType.Int64,versionId);Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());Add(cmd,"@report",DbType.String,x.ReportCode.Trim());if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))==0){using var insert=c.CreateCommand();insert.Transaction=tx;insert.CommandText="INSERT dbo.DocumentTemplateAssignment(ReportCode,DocumentTemplateVersionId,UpdatedBy,UpdatedUtc) VALUES(@report,@version,@operator,SYSUTCDATETIME());";Add(insert,"@report",DbType.String,x.ReportCode.Trim());Add(insert,"@version",DbType.Int64,versionId);Add(insert,"@operator",DbType.String,x.OperatorName.Trim());await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}}
  // The entity id is the version id written in invariant culture. Metadata reads, for example,
  // "Template=INVOICE;Report=R1;Version=4".
  using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,SafeMetadata,CreatedUtc) VALUES(N'DocumentTemplateVersionCreated',N'DocumentTemplateVersion',@id,@operator,@metadata,SYSUTCDATETIME());";Add(cmd,"@id",DbType.String,versionId.ToString(CultureInfo.InvariantCulture));Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());Add(cmd,"@metadata",DbType.String,$"Template={x.TemplateCode.Trim()};Report={x.ReportCode.Trim()};Version={version}");await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
  // Nothing is visible to other sessions until this commit; the result carries the template id,
  // version id and version number.
  tx.Commit();return new(true,false,templateId,versionId,version,null);
 }
 /// <summary>
 /// Public entry point: rejects a blank report code, then runs the shared query on its own
 /// connection with no transaction.
 /// </summary>
 public async Task<ResolvedDocumentTemplate?> ResolveAsync(string reportCode,CancellationToken ct){if(string.IsNullOrWhiteSpace(reportCode))throw new ArgumentException("Report code required.");using var c=await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);return await ResolveAsync(c,null,reportCode,ct).ConfigureAwait(false);}
 internal async Task<ResolvedDocumentTemplate?> ResolveAsync(DbConnection c,DbTransaction? tx,string reportCode,CancellationToken ct)
 {
  // Takes the marker from the dialect, so the SQL text matches the parameter style that
  // AddParameter uses.
  using var cmd=c.CreateCommand();cmd.Transaction=tx;var marker=_dialect.Marker("Report",0);
  cmd.CommandText="SELECT v.DocumentTemplateVersionId,v.VersionNo,v.DefinitionText FROM dbo.DocumentTemplateAssignment a INNER JOIN dbo.DocumentTemplateVersion v ON v.DocumentTemplateVersionId=a.DocumentTemplateVersionId INNER JOIN dbo.DocumentTemplate t ON t.DocumentTemplateId=v.DocumentTemplateId WHERE a.ReportCode="+marker+" AND t.IsEnabled=1;";
  // Only the first row is read. Null means no assignment exists or the template is disabled.
  _dialect.AddParameter(cmd,"Report",0,DbType.String,reportCode.Trim());using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);if(!await r.ReadAsync(ct).ConfigureAwait(false))return null;
  // The stored definition is parsed and validated on every resolve; a null column is passed as an
  // empty string.
  return new(Convert.ToInt64(r[0]),Convert.ToInt32(r[1]),DocumentDesignerDefinitionCodec.ParseAndValidate(Convert.ToString(r[2])??"")); 
 }
 /// <summary>
 /// UPDLOCK with HOLDLOCK keeps the scanned range locked until the transaction ends, so two saves
 /// for the same template cannot get the same number.
 /// </summary>
 private async Task<int> NextVersionAsync(DbConnection c,DbTransaction tx,long id,CancellationToken ct){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT ISNULL(MAX(VersionNo),0)+1 FROM dbo.DocumentTemplateVersion WITH(UPDLOCK,HOLDLOCK) WHERE DocumentTemplateId=@id;";Add(cmd,"@id",DbType.Int64,id);return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}
 /// <summary>
 /// The template code must be a letter followed by 2 to 119 letters, digits, underscores, dots or
 /// hyphens, that is 3 to 120 characters. These checks run on untrimmed values, so a padded
 /// template code fails the pattern.
 /// </summary>
 private static void Validate(SaveDocumentTemplateVersionCommand x){if(string.IsNullOrWhiteSpace(x.TemplateCode)||!Regex.IsMatch(x.TemplateCode,"^[A-Za-z][A-Za-z0-9_.-]{2,119}$"))throw new ArgumentException("Template code must be a stable Latin identifier.");if(string.IsNullOrWhiteSpace(x.ReportCode)||x.ReportCode.Length>120)throw new ArgumentException("Report code is required.");if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))throw new ArgumentException("Template name and operator are required.");}
 /// <summary>
 /// The dialect is probed with Marker("Probe",0). For "?", each whole-word occurrence of the name
 /// becomes "?" and one parameter is appended per occurrence, named p0, p1 and so on from the
 /// current count. Positional markers bind in text order, so Add calls must follow the order in
 /// which names appear in the SQL. Otherwise a single named parameter is added.
 /// </summary>
 private void Add(DbCommand cmd,string name,DbType type,object? value){if(_dialect.Marker("Probe",0)=="?"){var pattern=Regex.Escape(name)+@"\b";var count=Regex.Matches(cmd.CommandText,pattern).Count;cmd.CommandText=Regex.Replace(cmd.CommandText,pattern,"?");for(int i=0;i<count;i++){var p=cmd.CreateParameter();p.ParameterName="p"+cmd.Parameters.Count.ToString();p.DbType=type;p.Value=value;cmd.Parameters.Add(p);}return;}var q=cmd.CreateParameter();q.ParameterName=name;q.DbType=type;q.Value=value;cmd.Parameters.Add(q);}
 /// <summary>
 /// Returns the 32-byte SHA-256 digest stored in DefinitionHash.
 /// </summary>
 private static byte[] Sha256(byte[] value){using var sha=SHA256.Create();return sha.ComputeHash(value);}
}
