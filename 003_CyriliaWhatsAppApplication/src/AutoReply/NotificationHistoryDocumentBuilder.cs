/*
 * Builds a report document of captured notification events for one account and date range. Each
 * event's JSON snapshot becomes a four-cell table row, filled from the payload's fields with the
 * item's own metadata as fallback. The truncation flag picks the closing info text.
 */
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;
using System.Globalization;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record NotificationHistoryItem(long BusinessEventId,
                                            string EventType,
                                            string SourcePrimaryId,
                                            DateTime CapturedUtc,
                                            string SnapshotPayload);
public sealed record NotificationHistorySnapshot(
    IReadOnlyList<NotificationHistoryItem> Items,
    bool WasTruncated);
public static class NotificationHistoryDocumentBuilder
{
    public static StructuredDocument Build(NotificationHistorySnapshot snapshot,
                                           AutoReplyAccountCandidate account,
                                           string caption,
                                           DateTime startUtc,
                                           DateTime endUtc,
                                           MoneyFormatOptions? formatOptions = null)
    {
        // Rows keep the snapshot's item order, and each has one cell per header: date, reference,
        // statement and amount.
        var rows = snapshot.Items.Select(item => ToRow(item, formatOptions)).ToArray();
        var info = snapshot.WasTruncated
            ? "تم بلوغ الحد الآمن لعدد السجلات؛ يمكن تقليص الفترة للحصول على بقية النتائج."
            : "أعيد إنشاء هذا التقرير من لقطات Product DB غير القابلة للتغيير.";
        return new StructuredDocument(
            caption,
            account.AccountName,
            [
                new DocumentSection("نطاق التقرير",
                [
                    new DocumentField("رقم الحساب", account.AccountNumber ?? account.ExchangeAccountId),
                    new DocumentField("من", startUtc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)),
                    new DocumentField("إلى", endUtc.AddDays(-1).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)),
                    new DocumentField("عدد السجلات", snapshot.Items.Count.ToString(CultureInfo.InvariantCulture))
                ])
            ],
            [
                new DocumentTable(["التاريخ", "المرجع", "البيان", "المبلغ"], rows)
            ],
            info);
    }

    private static IReadOnlyList<string> ToRow(NotificationHistoryItem item, MoneyFormatOptions? formatOptions)
    {
        try
        {
            using var document = JsonDocument.Parse(item.SnapshotPayload);
            // Fields are read from a nested Transfer object if present, else a nested DailyEntry
            // object, else the root itself.
            var body = document.RootElement.TryGetProperty("Transfer", out var transfer) ? transfer : document.RootElement.TryGetProperty("DailyEntry", out var entry) ? entry : document.RootElement;
            // Each cell tries payload fields in turn and then falls back to the item's capture
            // time, source id or event caption, so sparse payloads still yield a usable row.
            return [ReadDate(body, "BusinessDate") ?? item.CapturedUtc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                    Read(body, "PublicNumber") ?? Read(body, "DocumentNumber") ?? item.SourcePrimaryId,
                    Read(body, "DocumentName") ?? Read(body, "Notes") ?? EventCaption(item.EventType),
                    Amount(body, formatOptions)];
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; the row then uses metadata alone and leaves the
            // amount cell empty.
            return [item.CapturedUtc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                    item.SourcePrimaryId,
                    EventCaption(item.EventType),
                    string.Empty];
        }
    }

    private static string Amount(JsonElement body, MoneyFormatOptions? formatOptions)
    {
        var raw = Read(body, "Amount") ?? string.Empty;
        // A numeric amount is reformatted through the money formatter; text that doesn't parse is
        // shown exactly as read.
        if (decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            raw = MoneyTextFormatter.Format(amount, formatOptions);
        var currency = Read(body, "CurrencyName") ?? string.Empty;
        // Trim drops the stray space when either part is missing, leaving an empty cell when both
        // are.
        return $"{raw} {currency}".Trim();
    }

    /// <summary>
    /// Strings come back unquoted, while numbers, booleans and objects come back as their raw JSON
    /// text; a missing or null property gives null so callers fall through to the next choice.
    /// </summary>
    private static string? Read(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
        ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString()
        : null;

    private static string? ReadDate(JsonElement body, string name)
    {
        var raw = Read(body, name);
        // An unparsable value is returned as read, and a missing one stays null, which lets the
        // caller use the capture time instead.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : raw;
    }

    /// <summary>
    /// Unknown event types are shown under their raw name.
    /// </summary>
    private static string EventCaption(string eventType) => eventType switch
    {
        "TransferOutgoing" => "إرسال حوالة",
        "TransferDisbursed" => "استلام حوالة",
        "DailyEntry" => "قيد يومية",
        _ => eventType
    };
}
