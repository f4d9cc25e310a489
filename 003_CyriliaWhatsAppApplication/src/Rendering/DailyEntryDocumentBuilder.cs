/*
 * Builds a single-section structured document with Arabic field labels from a daily-entry JSON
 * snapshot. Both public entry points get a key-to-value dictionary from
 * DailyEntryTemplatePayloadMapper.Values and an amount string, then hand both to BuildDocument.
 * Build formats the amount with MoneyTextFormatter. BuildFrozen does the same when it is given
 * options, and otherwise writes the amount and balance as plain invariant-culture numbers.
 */
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Messaging;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Application.Rendering;

public static class DailyEntryDocumentBuilder
{
    public const string ReportCode = "DailyEntryNotice.v1";

    public static StructuredDocument Build(
        string snapshot,
        bool showBalance,
        string company,
        MoneyFormatOptions? formatOptions = null)
    {
        var values = DailyEntryTemplatePayloadMapper.Values(snapshot, showBalance, formatOptions);
        // The cast throws unless the mapper stored the amount as a boxed decimal.
        var amount = MoneyTextFormatter.Format((decimal)values["amount"], formatOptions);
        return BuildDocument(values, showBalance, company, amount);
    }

    public static StructuredDocument BuildFrozen(
        string snapshot,
        bool showBalance,
        string company,
        MoneyFormatOptions formatOptions)
    {
        // When options are supplied, the result is identical to Build.
        if (formatOptions is not null)
        {
            return Build(snapshot, showBalance, company, formatOptions);
        }

        var values = DailyEntryTemplatePayloadMapper.Values(snapshot, showBalance, null);
        if (showBalance)
        {
            // The snapshot is parsed again to read DailyEntry.Balance directly; a missing property
            // or a non-numeric value throws.
            using var document = JsonDocument.Parse(snapshot);
            var balance = document.RootElement.GetProperty("DailyEntry").GetProperty(
                    "Balance")
                .GetDecimal();
            // Overwrites the mapper's balance_text; "0.####" drops trailing zeros and keeps at
            // most four decimals, so 1250.50 becomes "1250.5".
            values["balance_text"] = balance.ToString(
                "0.####",
                System.Globalization.CultureInfo.InvariantCulture) + " " +
                values["currency_name"]?.ToString();
        }

        // A null amount becomes an empty string.
        var amount = Convert.ToString(
            values["amount"],
            System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return BuildDocument(values, showBalance, company, amount);
    }

    private static StructuredDocument BuildDocument(
        Dictionary<string, object?> values,
        bool showBalance,
        string company,
        string amount)
    {
        // Missing keys and null values both read as empty text.
        string Text(string key) => values.TryGetValue(key, out var value)
            ? Convert.ToString(
                value,
                System.Globalization.CultureInfo.InvariantCulture) ?? ""
            : "";
        var fields = new List<DocumentField>
        {
            new("نوع المستند", Text("document_type")),
            new("رقم المستند", Text("document_number")),
            new("التاريخ", Text("document_date")),
            new("الحساب", Text("account_name")),
            new("رقم الحساب", Text("account_number")),
            new("المبلغ", amount, Emphasize: true),
            new("حالة المبلغ", Text("movement_direction")),
            new("العملة", Text("currency_name")),
            new("البيان", Text("description"))
        };
        // The branch field is added whenever the key exists, even if its value is null.
        if (values.ContainsKey("branch_name"))
        {
            fields.Add(new DocumentField("الفرع", Text("branch_name")));
        }

        if (showBalance)
        {
            fields.Add(new DocumentField("الرصيد", Text("balance_text")));
        }

        return new StructuredDocument(
            Text("notification_title"),
            company,
            [new DocumentSection(string.Empty, fields)],
            [],
            "هذا الإشعار آلي ولا يحتاج ختمًا أو توقيعًا");
    }
}
