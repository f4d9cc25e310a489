/*
 * Reads a management snapshot of one provider account, its features and its session, and applies
 * optimistic-concurrency updates to the account. ReadCoreAsync runs three queries in sequence on
 * one connection: the account row first, whose id then drives the feature query and the session
 * query. The RowVer values placed in the snapshot are what UpdateAccountAsync expects back.
 * Clearing a session is handed to the injected session store.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Provider;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class ProviderManagementStore : IProviderManagementStore
{
    private readonly ISqlConnectionFactory _factory;
    private readonly ISqlCommandDialect _dialect;
    /// <summary>
    /// Handles session clearing; this class only reads ProviderSession directly.
    /// </summary>
    private readonly IProviderSessionStore _sessionStore;
    public ProviderManagementStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect,IProviderSessionStore sessionStore){_factory=factory;_dialect=dialect;_sessionStore=sessionStore;}
    public Task<ProviderManagementSnapshot?> ReadAsync(CancellationToken ct)=>ReadCoreAsync(null,ct);
    public Task<ProviderManagementSnapshot?> ReadByIdAsync(long providerAccountId,CancellationToken ct)=>ReadCoreAsync(providerAccountId,ct);
    /// <summary>
    /// With an id, only that account is read; without one, enabled accounts sort first and the
    /// lowest id wins, so a disabled account comes back only when none is enabled. Null means no
    /// matching row.
    /// </summary>
    private async Task<ProviderManagementSnapshot?> ReadCoreAsync(long? requestedId,CancellationToken ct)
    {
        using var c=await _factory.OpenAsync(ct);
        long id; string code,baseUrl; string? user,company; bool enabled; DateTime updated;byte[] rowVer;
        using(var cmd=c.CreateCommand()){ if(requestedId.HasValue){var requested=requestedId!.Value;var p=_dialect.Marker("RequestedId",0);cmd.CommandText="SELECT TOP(1) ProviderAccountId,ProviderCode,BaseUrl,UserName,CompanyName,IsEnabled,UpdatedUtc,RowVer FROM dbo.ProviderAccount WHERE ProviderAccountId="+p+";";_dialect.AddParameter(cmd,"RequestedId",0,DbType.Int64,requested);}else cmd.CommandText="SELECT TOP(1) ProviderAccountId,ProviderCode,BaseUrl,UserName,CompanyName,IsEnabled,UpdatedUtc,RowVer FROM dbo.ProviderAccount ORDER BY IsEnabled DESC,ProviderAccountId;"; using var r=await cmd.ExecuteReaderAsync(ct); if(!await r.ReadAsync(ct))return null;
        id=Convert.ToInt64(r["ProviderAccountId"]);code=Convert.ToString(r["ProviderCode"])??"";baseUrl=Convert.ToString(r["BaseUrl"])??"";user=r["UserName"] is DBNull?null:Convert.ToString(r["UserName"]);company=r["CompanyName"] is DBNull?null:Convert.ToString(r["CompanyName"]);enabled=Convert.ToBoolean(r["IsEnabled"]);updated=Convert.ToDateTime(r["UpdatedUtc"]);rowVer=(byte[])r["RowVer"];}
        var features=new List<string>();
        // Unlike LoadActiveAsync, null codes become empty strings and blank codes are kept.
        using(var cmd=c.CreateCommand()){var p=_dialect.Marker("Id",0);cmd.CommandText="SELECT FeatureCode FROM dbo.ProviderFeature WHERE ProviderAccountId="+p+" ORDER BY FeatureCode;";_dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))features.Add(Convert.ToString(r[0])??"");}
        // With no session row, has stays false and every session field stays null; with a row, has
        // follows IsActive.
        bool has=false;string? tokenType=null,scope=null;DateTime? expires=null,sessionUpdated=null;byte[]? sessionRv=null;
        using(var cmd=c.CreateCommand()){var p=_dialect.Marker("Id",0);cmd.CommandText="SELECT TOP(1) TokenType,Scope,ExpiresUtc,IsActive,UpdatedUtc,RowVer FROM dbo.ProviderSession WHERE ProviderAccountId="+p+";";_dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);using var r=await cmd.ExecuteReaderAsync(ct);if(await r.ReadAsync(ct)){has=Convert.ToBoolean(r["IsActive"]);tokenType=r["TokenType"] is DBNull?null:Convert.ToString(r["TokenType"]);scope=r["Scope"] is DBNull?null:Convert.ToString(r["Scope"]);expires=r["ExpiresUtc"] is DBNull?null:Convert.ToDateTime(r["ExpiresUtc"]);sessionUpdated=Convert.ToDateTime(r["UpdatedUtc"]);sessionRv=(byte[])r["RowVer"];}}
        return new ProviderManagementSnapshot(id,code,baseUrl,user,company,enabled,features,has,tokenType,scope,expires,updated,sessionUpdated,rowVer,sessionRv);
    }
    public async Task<ProviderMutationResult> UpdateAccountAsync(UpdateProviderAccountCommand x,CancellationToken ct)
    {
        // SQL Server rowversion values are 8 bytes, so a value of any other length could never
        // match a row.
        if(x.RowVersion.Length!=8)throw new ArgumentException("rowversion must be 8 bytes");
        // Only absolute http or https URLs pass; Uri.Scheme is lowercase, so an input written as
        // HTTPS still matches.
        if(!Uri.TryCreate(x.BaseUrl,UriKind.Absolute,out var u)||(u.Scheme!="http"&&u.Scheme!="https"))throw new ArgumentException("Valid HTTP(S) BaseUrl required.");
        using var c=await _factory.OpenAsync(ct);
        using var cmd=c.CreateCommand();var p1=_dialect.Marker("Url",0);var p2=_dialect.Marker("Enabled",1);var p3=_dialect.Marker("Id",2);var p4=_dialect.Marker("RowVer",3);
        // The row is updated only when both id and RowVer match what the caller read; OUTPUT
        // returns the new RowVer, so a stale version or an unknown id yields no scalar.
        cmd.CommandText=$"UPDATE dbo.ProviderAccount SET BaseUrl={p1},IsEnabled={p2},UpdatedUtc=SYSUTCDATETIME() OUTPUT inserted.RowVer WHERE ProviderAccountId={p3} AND RowVer={p4};";
        _dialect.AddParameter(cmd,"Url",0,DbType.String,x.BaseUrl.TrimEnd('/'));_dialect.AddParameter(cmd,"Enabled",1,DbType.Boolean,x.IsEnabled);_dialect.AddParameter(cmd,"Id",2,DbType.Int64,x.ProviderAccountId);_dialect.AddParameter(cmd,"RowVer",3,DbType.Binary,x.RowVersion);
        // No returned value means a conflict; otherwise the result is a success carrying the new
        // row version, which the caller needs for its next update.
        var v=await cmd.ExecuteScalarAsync(ct); return v is null||v is DBNull?ProviderMutationResult.Conflict():new(true,false,(byte[])v);
    }
    /// <summary>
    /// Delegates entirely to the session store; no SQL runs here.
    /// </summary>
    public Task ClearSessionAsync(long providerAccountId,CancellationToken ct)=>_sessionStore.ClearAsync(providerAccountId,ct);
}
