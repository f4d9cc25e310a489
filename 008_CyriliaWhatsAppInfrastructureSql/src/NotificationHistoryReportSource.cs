/*
 * Loads business events of one type, created in a UTC window, that produced at least one outbound
 * message for the given account, together with each event's document snapshot payload. Rows come
 * oldest first, ties are ordered by id, and the page is capped. One extra row is requested so the
 * result can report whether more rows exist without a separate count.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using System.Data;
using System.Data.Common;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class NotificationHistoryReportSource(ISqlConnectionFactory factory,ISqlCommandDialect dialect)
    : INotificationHistoryReportSource
{
    public async Task<NotificationHistorySnapshot> LoadAsync(long notificationAccountId,string eventType,DateTime startUtc,DateTime endUtc,int maximumItems,CancellationToken cancellationToken)
    {
        // Preconditions: a positive account id, a non-blank event type, and an end strictly after
        // the start. The window is half-open, including the start and excluding the end.
        if(notificationAccountId<=0)throw new ArgumentOutOfRangeException(nameof(notificationAccountId));
        if(string.IsNullOrWhiteSpace(eventType))throw new ArgumentException("Event type is required.",nameof(eventType));
        if(endUtc<=startUtc)throw new ArgumentException("History end must be after start.");
        // Clamps the page size to the range 1 to 500, so 0 becomes 1 and 1000 becomes 500.
        maximumItems=Math.Max(1,Math.Min(maximumItems,500));
        using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command=connection.CreateCommand();var take=dialect.Marker("Take",0);var type=dialect.Marker("Type",1);var start=dialect.Marker("Start",2);var end=dialect.Marker("End",3);var account=dialect.Marker("Account",4);
        command.CommandText=$"""
SELECT TOP({take}) e.BusinessEventId,e.EventType,e.SourcePrimaryId,e.CreatedUtc,s.PayloadText
FROM dbo.BusinessEvent e
INNER JOIN dbo.BusinessDocumentSnapshot s
  ON s.BusinessDocumentSnapshotId=e.BusinessDocumentSnapshotId
WHERE e.EventType={type}
  AND e.CreatedUtc>={start} AND e.CreatedUtc<{end}
  AND EXISTS(
    SELECT 1 FROM dbo.OutboundMessage m
    WHERE m.BusinessEventId=e.BusinessEventId
      AND m.NotificationAccountId={account})
ORDER BY e.CreatedUtc,e.BusinessEventId;
""";
        // Asks for one row beyond the page. With 500, up to 501 rows come back, and a 501st row
        // sets the more flag and is dropped.
        dialect.AddParameter(command,"Take",0,DbType.Int32,maximumItems+1);
        dialect.AddParameter(command,"Type",1,DbType.String,eventType.Trim());
        dialect.AddParameter(command,"Start",2,DbType.DateTime2,startUtc);
        dialect.AddParameter(command,"End",3,DbType.DateTime2,endUtc);
        dialect.AddParameter(command,"Account",4,DbType.Int64,notificationAccountId);
        var items=new List<NotificationHistoryItem>();
        using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            items.Add(new(Convert.ToInt64(reader["BusinessEventId"]),Convert.ToString(reader["EventType"])??string.Empty,Convert.ToString(reader["SourcePrimaryId"])??string.Empty,DateTime.SpecifyKind(Convert.ToDateTime(reader["CreatedUtc"]),DateTimeKind.Utc),Convert.ToString(reader["PayloadText"])??string.Empty));
        var more=items.Count>maximumItems;if(more)items.RemoveAt(items.Count-1);
        return new(items,more);
    }
}
