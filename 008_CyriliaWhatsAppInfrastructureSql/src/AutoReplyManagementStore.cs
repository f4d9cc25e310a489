/*
 * Reads and edits auto-reply commands, their aliases, recent requests and the "AutoReply.*" rows
 * of dbo.ProductSetting through SQL commands. Each public method opens its own connection from the
 * factory and builds its SQL with placeholders from the dialect. Every placeholder is bound by
 * AddParameter under the same name and position. Commands are updated with optimistic concurrency
 * on their 8-byte RowVer. Settings are read into a key map with typed fallbacks and saved in one
 * serializable transaction.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class AutoReplyManagementStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect):IAutoReplyManagementStore
{
    /// <summary>
    /// One query returns a row per alias, and a command with no aliases still appears once because
    /// of the LEFT JOIN. The rows are regrouped by command id so that each command carries its own
    /// alias list.
    /// </summary>
    public async Task<IReadOnlyList<AutoReplyCommandManagementItem>> ReadCommandsAsync(CancellationToken ct)
    {await using var c=await factory.OpenAsync(ct);await using var cmd=c.CreateCommand();
        cmd.CommandText="""
SELECT c.AutoReplyCommandId,c.ActionCode,c.LegacyNumber,c.ServiceName,c.HandlerKind,c.TextReply,c.IsActive,c.UpdatedUtc,c.RowVer,c.ProcessingNoticeEnabled,c.ProcessingNoticeText,
       a.AutoReplyAliasId,a.AliasText,a.NormalizedAlias,a.IsActive AliasIsActive,a.RowVer AliasRowVer
FROM dbo.AutoReplyCommand c LEFT JOIN dbo.AutoReplyAlias a ON a.AutoReplyCommandId=c.AutoReplyCommandId
ORDER BY ISNULL(c.LegacyNumber,2147483647),c.ServiceName,a.AutoReplyAliasId;
""";
        // The map is keyed by command id and not by row order, because the sort does not group
        // rows by id. Two commands that share a LegacyNumber and ServiceName can therefore have
        // their alias rows interleaved.
        var map=new Dictionary<long,(AutoReplyCommandManagementItem Item,List<AutoReplyAliasManagementItem> Aliases)>();
        await using var r=await cmd.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct)){
            var id=Convert.ToInt64(r["AutoReplyCommandId"]);
            if(!map.TryGetValue(id,out var x)){
                var item=new AutoReplyCommandManagementItem(id,Convert.ToString(r["ActionCode"])??"",r["LegacyNumber"] is DBNull?null:Convert.ToInt32(r["LegacyNumber"]),Convert.ToString(r["ServiceName"])??"",Convert.ToByte(r["HandlerKind"]),r["TextReply"] is DBNull?null:Convert.ToString(r["TextReply"]),Convert.ToBoolean(r["IsActive"]),Convert.ToDateTime(r["UpdatedUtc"]),(byte[])r["RowVer"],Array.Empty<AutoReplyAliasManagementItem>())
                 with{ProcessingNoticeEnabled=Convert.ToBoolean(r["ProcessingNoticeEnabled"]),ProcessingNoticeText=Convert.ToString(r["ProcessingNoticeText"])??"تم استلام طلبك، جارٍ تجهيزه وسنرسل النتيجة عند اكتمال المعالجة."};
                // The tuple stored in the map holds a reference to this list, so later
                // x.Aliases.Add calls fill the same list that the map keeps.
                x=(item,[]);map[id]=x;
            }
            // Alias columns come back as DBNull when the command has no alias, so no alias item is
            // made for that row.
            if(r["AutoReplyAliasId"] is not DBNull)x.Aliases.Add(new(Convert.ToInt64(r["AutoReplyAliasId"]),Convert.ToString(r["AliasText"])??"",Convert.ToString(r["NormalizedAlias"])??"",Convert.ToBoolean(r["AliasIsActive"]),(byte[])r["AliasRowVer"]));
        }
        // The record is created with an empty alias array and only gets its collected list here,
        // after every row has been read.
        return map.Values.Select(x=>x.Item with{Aliases=x.Aliases}).ToArray();
    }
    public async Task<AutoReplyRuntimeSettings> ReadSettingsAsync(CancellationToken ct)
    {var v=await ReadSettingMapAsync(ct);return new(ParseBool(v,"AutoReply.Enabled",true),ParseBool(v,"AutoReply.AllowUnknownNumbers",false),ParseBool(v,"AutoReply.UnknownCommandReturnsMenu",true),ParseInt(v,"AutoReply.StatementMaxDays",31));}
    /// <summary>
    /// take must be between 1 and 500. The rows are ordered by descending AutoReplyRequestId, so
    /// the requests with the highest ids come first.
    /// </summary>
    public async Task<IReadOnlyList<AutoReplyRecentRequest>> ReadRecentRequestsAsync(int take,CancellationToken ct)
    {if(take is<1 or>500)throw new ArgumentOutOfRangeException(nameof(take));await using var c=await factory.OpenAsync(ct);await using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT TOP("+dialect.Marker("Take",0)+") r.AutoReplyRequestId,c.ActionCode,n.AccountName,i.SenderAddress,r.State,r.AttemptCount,r.CreatedUtc,r.CompletedUtc\r\n"+
            "FROM dbo.AutoReplyRequest r\r\nINNER JOIN dbo.AutoReplyCommand c ON c.AutoReplyCommandId=r.AutoReplyCommandId\r\n"+
            "INNER JOIN dbo.IncomingMessage i ON i.IncomingMessageId=r.IncomingMessageId\r\nLEFT JOIN dbo.NotificationAccount n ON n.NotificationAccountId=r.NotificationAccountId\r\nORDER BY r.AutoReplyRequestId DESC;";
        dialect.AddParameter(cmd,"Take",0,DbType.Int32,take);
        var items=new List<AutoReplyRecentRequest>();
        await using var r=await cmd.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))items.Add(new(Convert.ToInt64(r["AutoReplyRequestId"]),Convert.ToString(r["ActionCode"])??"",r["AccountName"] is DBNull?null:Convert.ToString(r["AccountName"]),Convert.ToString(r["SenderAddress"])??"",Convert.ToByte(r["State"]),Convert.ToInt32(r["AttemptCount"]),Convert.ToDateTime(r["CreatedUtc"]),r["CompletedUtc"] is DBNull?null:Convert.ToDateTime(r["CompletedUtc"])));
        return items;
    }

    public async Task<AutoReplyMutationResult> UpdateCommandAsync(UpdateAutoReplyCommandCommand x,CancellationToken ct)
    {if(x.RowVersion is not{Length:8})throw new ArgumentException("rowversion must be 8 bytes.");
     if(x.ProcessingNoticeEnabled is not null){var err=AutoReplyProcessingNotice.ValidationError(x.ProcessingNoticeEnabled.Value,x.ProcessingNoticeText);if(err is not null)throw new ArgumentException(err);}
     await using var c=await factory.OpenAsync(ct);await using var cmd=c.CreateCommand();
     var active=dialect.Marker("Active",0);var text=dialect.Marker("Text",1);var noticeEnabled=dialect.Marker("NoticeEnabled",2);var noticeText=dialect.Marker("NoticeText",3);var id=dialect.Marker("Id",4);var rv=dialect.Marker("RowVer",5);
     // COALESCE keeps the stored notice values when the parameter is null. The WHERE clause on
     // RowVer makes the update affect nothing when the row changed since it was read. OUTPUT
     // returns the new RowVer when a row is updated.
     cmd.CommandText=$"UPDATE dbo.AutoReplyCommand SET IsActive={active},TextReply={text},ProcessingNoticeEnabled=COALESCE({noticeEnabled},ProcessingNoticeEnabled),ProcessingNoticeText=COALESCE({noticeText},ProcessingNoticeText),UpdatedUtc=SYSUTCDATETIME() OUTPUT inserted.RowVer WHERE AutoReplyCommandId={id} AND RowVer={rv};";
     dialect.AddParameter(cmd,"Active",0,DbType.Boolean,x.IsActive);dialect.AddParameter(cmd,"Text",1,DbType.String,(object?)x.TextReply??DBNull.Value);
     // The notice text is sent only when ProcessingNoticeEnabled is set, and it is trimmed.
     // Otherwise it is null, so both notice columns stay unchanged.
     dialect.AddParameter(cmd,"NoticeEnabled",2,DbType.Boolean,(object?)x.ProcessingNoticeEnabled??DBNull.Value);dialect.AddParameter(cmd,"NoticeText",3,DbType.String,(object?)(x.ProcessingNoticeEnabled is null?DBNull.Value:x.ProcessingNoticeText?.Trim())??DBNull.Value);dialect.AddParameter(cmd,"Id",4,DbType.Int64,x.AutoReplyCommandId);dialect.AddParameter(cmd,"RowVer",5,DbType.Binary,x.RowVersion);
     // No output row means that either the id is unknown or the RowVer is stale. Both cases are
     // reported as Conflict.
     var value=await cmd.ExecuteScalarAsync(ct);return value is null or DBNull?AutoReplyMutationResult.Conflict():new(true,false,(byte[])value,null);}

    public async Task SaveSettingsAsync(AutoReplyRuntimeSettings x,CancellationToken ct)
    {if(x.StatementMaxDays is<1 or>366)throw new ArgumentOutOfRangeException(nameof(x.StatementMaxDays));await using var c=await factory.OpenAsync(ct);await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
     var values=new[]{("AutoReply.Enabled",x.Enabled?"true":"false"),("AutoReply.AllowUnknownNumbers",x.AllowUnknownNumbers?"true":"false"),("AutoReply.UnknownCommandReturnsMenu",x.UnknownCommandReturnsMenu?"true":"false"),("AutoReply.StatementMaxDays",x.StatementMaxDays.ToString(System.Globalization.CultureInfo.InvariantCulture))};
     // Only UPDATE is issued and the affected row count is ignored. A key with no existing row
     // stays absent, and reads then use that key's default.
     foreach(var v in values){await using var cmd=c.CreateCommand();cmd.Transaction=tx;var key=dialect.Marker("Key",0);var value=dialect.Marker("Value",1);cmd.CommandText=$"UPDATE dbo.ProductSetting SET SettingValue={value},UpdatedUtc=SYSUTCDATETIME() WHERE SettingKey={key};";dialect.AddParameter(cmd,"Key",0,DbType.String,v.Item1);dialect.AddParameter(cmd,"Value",1,DbType.String,v.Item2);await cmd.ExecuteNonQueryAsync(ct);}
     await tx.CommitAsync(ct);}

    private async Task<Dictionary<string,string>> ReadSettingMapAsync(CancellationToken ct)
    {await using var c=await factory.OpenAsync(ct);await using var cmd=c.CreateCommand();cmd.CommandText="SELECT SettingKey,SettingValue FROM dbo.ProductSetting WHERE SettingKey LIKE N'AutoReply.%';";
     // Keys are compared without regard to case. If keys differ only by case, the last row read
     // wins.
     var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);await using var r=await cmd.ExecuteReaderAsync(ct);
     while(await r.ReadAsync(ct))d[Convert.ToString(r["SettingKey"])??""]=Convert.ToString(r["SettingValue"])??"";return d;}
    /// <summary>
    /// A missing key or a value that does not parse, such as "yes", returns the fallback f.
    /// bool.TryParse accepts "true" or "False" in any casing.
    /// </summary>
    private static bool ParseBool(Dictionary<string,string>d,string k,bool f)=>d.TryGetValue(k,out var s)&&bool.TryParse(s,out var v)?v:f;
    private static int ParseInt(Dictionary<string,string>d,string k,int f)=>d.TryGetValue(k,out var s)&&int.TryParse(s,out var v)?v:f;
}
