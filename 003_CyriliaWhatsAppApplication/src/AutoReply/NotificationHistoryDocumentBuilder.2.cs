/*
 * Turns a notification history snapshot into a structured document for one account: a scope
 * section, a four-column table with one row per snapshot item, and a notice whose text depends on
 * whether the snapshot was truncated. Each item's JSON payload becomes a row. Fields are read from
 * a Transfer or DailyEntry object when one is present. Item metadata fills in for missing fields
 * or unparseable JSON.
 */
using System.Globalization;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class NotificationHistoryDocumentBuilder
{
    public static StructuredDocument Build(
        NotificationHistorySnapshot snapshot,
        AutoReplyAccountCandidate account,
        string caption,
        DateTime startUtc,
        DateTime endUtc)
    {
        var rows = snapshot.Items.Select(ToRow).ToArray();
        var notice = snapshot.WasTruncated
            ? "تم بلوغ الحد الآمن لعدد السجلات؛ يمكن تقليص الفترة للحصول على بقية النتائج."
            : "أعيد إنشاء هذا التقرير من لقطات Product DB غير القابلة للتغيير.";
        // The "to" field prints endUtc minus one day, so an end of midnight on the 11th shows as
        // the 10th.
        return new StructuredDocument(
            caption,
            account.AccountName,
            new[]
            {
                new DocumentSection("نطاق التقرير", new[]
                {
                    new DocumentField("رقم الحساب", account.AccountNumber ?? account.ExchangeAccountId),
                    new DocumentField("من", startUtc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), monospace: false),
                    new DocumentField("إلى", endUtc.AddDays(-1).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), monospace: false),
                    new DocumentField("عدد السجلات", snapshot.Items.Count.ToString(CultureInfo.InvariantCulture), true)
                })
            },
            new[]
            {
                new DocumentTable(new[] { "التاريخ", "المرجع", "البيان", "المبلغ" }, rows)
            },
            notice);
    }

    private static IReadOnlyList<string> ToRow(NotificationHistoryItem item)
    {
        try
        {
            using var document = JsonDocument.Parse(item.SnapshotPayload);
            var root = document.RootElement;
            // Transfer takes precedence over DailyEntry, and the whole root is used when neither
            // exists.
            var body = root.TryGetProperty("Transfer", out var transfer)
                ? transfer
                : root.TryGetProperty("DailyEntry", out var entry) ? entry : root;
            // Each cell falls back in order, for example the reference uses PublicNumber, then
            // DocumentNumber, then SourcePrimaryId.
            return new[]
            {
                ReadDate(body, "BusinessDate") ?? item.CapturedUtc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                Read(body, "PublicNumber") ?? Read(body, "DocumentNumber") ?? item.SourcePrimaryId,
                Read(body, "DocumentName") ?? Read(body, "Notes") ?? EventCaption(item.EventType),
                Amount(body)
            };
        }
        catch (JsonException)
        {
            // A malformed payload still yields a row, keeping the row count equal to the item
            // count.
            return new[] { item.CapturedUtc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), item.SourcePrimaryId, EventCaption(item.EventType), string.Empty };
        }
    }

    /// <summary>
    /// With Amount 150 and no CurrencyName, the padded text "150 " trims to "150".
    /// </summary>
    private static string Amount(JsonElement body)
        => $"{Read(body, "Amount") ?? string.Empty} {Read(body, "CurrencyName") ?? string.Empty}".Trim();

    /// <summary>
    /// Missing or null properties give null so callers fall back, and numbers and other non-strings
    /// return their raw JSON text.
    /// </summary>
    private static string? Read(JsonElement body, string name)
        => !body.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? null
            : value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();

    private static string? ReadDate(JsonElement body, string name)
    {
        var date = Read(body, name);
        // Unparseable text is returned unchanged, and a null value stays null so the capture time
        // is used.
        return DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : date;
    }

    /// <summary>
    /// Unknown event types are shown as their raw name.
    /// </summary>
    private static string EventCaption(string eventType) => eventType switch
    {
        "TransferOutgoing" => "إرسال حوالة",
        "TransferDisbursed" => "استلام حوالة",
        "DailyEntry" => "قيد يومية",
        _ => eventType
    };
}
