/*
 * Turns a JSON snapshot, whose root holds a DailyEntry object, into checked template variable
 * values and freezes them against a delivery binding. Values builds the dictionary. Prepare calls
 * Values, adds the caption and checks the binding's variable schema against a hidden balance. It
 * then hands off to CyriliaTemplatePayloadMapper.Freeze. ValidateContent separately checks a
 * binding and a content mode: local generation passes, and text outputs are limited to text-only
 * mode.
 */
using System.Text.Json;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class DailyEntryTemplatePayloadMapper
{
    public static Dictionary<string, object?> Values(
        string snapshot, bool showBalance, Formatting.MoneyFormatOptions? formatOptions = null)
    {
        using var document = JsonDocument.Parse(snapshot);
        var row = document.RootElement.GetProperty("DailyEntry");
        var amount = row.GetProperty("Amount").GetDecimal();
        // Rejects zero, magnitudes past 18 integer digits with 4 decimals, and anything with more
        // than four decimals. For example, 12.34567 rounds to 12.3457, which differs, so it
        // throws.
        if (amount == 0 ||
            Math.Abs(amount) > 999999999999999999.9999m || Math.Round(amount, 4) != amount)
        {
            throw new ArgumentException("DailyEntry amount is outside the exact contract.");
        }
        var businessDate = row.GetProperty("BusinessDate").GetDateTime();
        // The amount is passed unsigned; movement_direction carries its sign in the words of the
        // text notice: a negative amount reads "عليكم" and any other "لكم".
        Dictionary<string, object?> values = new()
        {
            ["document_type"] = Text("DocumentName", 120, true),
            ["document_number"] = Text("DocumentNumber", 64, true),
            ["document_date"] = businessDate.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture),
            ["account_name"] = Text("AccountName", 200, true),
            ["movement_direction"] = amount < 0 ? "عليكم" : "لكم",
            ["notification_title"] = "إشعار حركة",
            ["amount"] = Math.Abs(amount),
            ["currency_name"] = Text("CurrencyName", 64, true),
            ["description"] = Text("Notes", 4096, false)
        };
        // Optional fields are added only when non-blank, so templates find them absent rather than
        // empty.
        foreach (var (source, target, limit) in new[]
        {
            ("AccountNumber", "account_number", 64),
            ("BranchName", "branch_name", 120)
        })
        {
            var value = Text(source, limit, false);
            if (!string.IsNullOrWhiteSpace(value)) values[target] = value;
        }
        if (showBalance)
        {
            var balance = row.GetProperty("Balance").GetDecimal();
            if (Math.Round(balance, 4) != balance)
                throw new ArgumentException("DailyEntry balance cannot be rounded implicitly.");
            // Appends the currency name after a space to the formatted balance. currency_name was
            // already required to be non-blank above.
            values["balance_text"] = Cyrilia.WhatsApp.Application.Formatting.MoneyTextFormatter
                .Format(balance, formatOptions) + " " + values["currency_name"]?.ToString();
        }
        return values;
        // Reads a string field from the row, treating a missing field or JSON null as empty. It
        // throws when the value is longer than maximum, blank while required, or holds any control
        // character other than tab, newline or carriage return.
        string Text(string key, int maximum, bool required)
        {
            var value = row.TryGetProperty(key, out var item) && item.ValueKind != JsonValueKind.Null
                ? item.ToString() : "";
            if (value.Length > maximum || required && string.IsNullOrWhiteSpace(value)
                || value.Any(x => char.IsControl(x) && x != '\t' && x != '\n' && x != '\r'))
                throw new ArgumentException("Invalid DailyEntry field: " + key);
            return value;
        }
    }

    public static PreparedTemplateDelivery Prepare(
        TemplateDeliveryBinding binding, string snapshot, bool showBalance,
        string caption = "", Cyrilia.WhatsApp.Application.Formatting.MoneyFormatOptions? formatOptions = null)
    {
        var values = Values(snapshot, showBalance, formatOptions);
        values["message_caption"] = caption;
        using var schema = JsonDocument.Parse(
            binding.Revision?.VariablesSchemaJson ?? "{}");
        // With the balance hidden, a schema that gives balance_text a defaultValue or marks it
        // required: true conflicts with that choice, so it is rejected. A binding without a
        // revision parses as {} and passes.
        if (!showBalance && schema.RootElement.TryGetProperty(
                "balance_text", out var balanceSchema) &&
            (balanceSchema.TryGetProperty("defaultValue", out _) ||
             balanceSchema.TryGetProperty("required", out var required) &&
             required.ValueKind == JsonValueKind.True))
            throw new ArgumentException(
                "DailyEntry hidden balance is incompatible with a required/default balance field.");
        return CyriliaTemplatePayloadMapper.Freeze(
            binding, ManualTemplateDocumentKind.DailyEntryNotice, values);
    }

    public static void ValidateContent(
        TemplateDeliveryBinding binding, TransferDeliveryContentMode mode)
    {
        binding.Validate();
        if (!Enum.IsDefined(mode))
            throw new ArgumentException("Invalid content mode.");
        // Local generation returns after only the binding and enum checks, with no output or
        // content mode rule applied.
        if (binding.Method == DocumentDeliveryMethod.LocalGeneration)
            return;
        // Text output accepts only TextOnly mode.
        if (binding.Output == Cyrilia.WhatsApp.Provider.Abstractions.ProviderTemplateOutputType.Text)
        {
            if (mode != TransferDeliveryContentMode.TextOnly)
                throw new TemplateContentModeException(
                    "اختر قالب PDF أو صورة لإرسال ملف اليومية.");
            return;
        }
        TemplateTransferContent.Validate(binding, mode);
    }
}
