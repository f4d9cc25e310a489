/*
 * Turns a daily-entry snapshot into a StructuredDocument: the payload mapper yields a key-value
 * dictionary, and Build reads it into labelled fields, adding optional rows.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Rendering;

/// <summary>Maps the operational DailyEntryNotice payload to the standard internal document model.</summary>
public static class DailyEntryDocumentBuilder
{
    public const string ReportCode = "DailyEntryNotice.v1";

    public static StructuredDocument Build(string snapshot, bool showBalance, string company)
    {
        var v = DailyEntryTemplatePayloadMapper.Values(snapshot, showBalance);
        // Missing keys and null values both become empty strings, so every fixed row is still
        // emitted.
        string Text(string key) => v.TryGetValue(key, out var o) ? Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";
        var fields = new List<DocumentField>
        {
            new("نوع المستند", Text("document_type")), new("رقم المستند", Text("document_number")), new("التاريخ", Text("document_date")),
            new("الحساب", Text("account_name")), new("رقم الحساب", Text("account_number")), new("المبلغ", Text("amount"), true), new("حالة المبلغ", Text("movement_direction")), new("العملة", Text("currency_name")),
            new("البيان", Text("description"))
        };
        // Added whenever the key exists, even if its value is empty.
        if (v.ContainsKey("branch_name")) fields.Add(new("الفرع", Text("branch_name")));
        if (showBalance) fields.Add(new("الرصيد", Text("balance_text")));
        // One untitled section holds all fields; the second list is empty and the footer is fixed.
        return new(Text("notification_title"), company, [new(null, fields)], [], "هذا الإشعار آلي ولا يحتاج ختمًا أو توقيعًا");
    }
}
