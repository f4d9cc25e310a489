/*
 * Checks a daily-entry template against a fixed set of Arabic brace tokens, then fills those
 * tokens from the DailyEntry object of a JSON snapshot. RenderDailyEntry validates first, reads
 * each field through the lenient Get helpers, maps every token to its text and substitutes with
 * the same TokenPattern used in validation. FormatLegacyBalance supplies the balance text only
 * when includeBalance is set.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Validates and renders the Arabic daily entry notification template from an entry snapshot.
/// </summary>
public static class TemplateFormatter
{
    public static readonly CultureInfo YemeniCulture = new("ar-YE");

    /// <summary>
    /// A token is one brace pair around at least one character that is neither a brace nor a line
    /// break, so "{}" never matches and is left for the stray-brace check.
    /// </summary>
    private static readonly Regex TokenPattern =
        new(@"\{[^{}\r\n]+\}", RegexOptions.CultureInvariant);

    private static readonly HashSet<string> DailyTokens = new(StringComparer.Ordinal)
    {
        "{اسم الشركة}", "{المستند}", "{رقم المستند}", "{التاريخ}", "{حالة المبلغ}",
        "{المبلغ}", "{العملة}", "{الملاحظات}", "{الرصيد}", "{الحساب}"
    };

    public static void ValidateDailyEntryTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template) ||
            TokenPattern.Matches(template).Cast<System.Text.RegularExpressions.Match>().Any(x => !DailyTokens.Contains(x.Value)))
        {
            throw new ArgumentException("قالب اليومية يحتوي متغيرات غير مدعومة؛ اختر المتغيرات العربية من محرر القالب.");
        }
        // Removing valid tokens exposes malformed braces: in "{{المبلغ}}" only the inner token
        // matches, leaving "{}", which fails here.
        var remainder = TokenPattern.Replace(template, string.Empty);
        if (remainder.Contains('{') || remainder.Contains('}'))
        {
            throw new ArgumentException("صيغة متغيرات قالب اليومية غير مكتملة.");
        }
    }

    public static bool ContainsUnexpandedTokens(string? text)
    {
        return text is not null && (text.Contains('{') || text.Contains('}'));
    }

    public static string RenderDailyEntry(
        string template,
        string snapshotPayload,
        bool includeBalance,
        string? companyName)
    {
        Guard.NotNull(template, nameof(template));
        Guard.NotNull(snapshotPayload, nameof(snapshotPayload));
        // Validating before parsing guarantees every token found by the replacement below has a
        // key in values.
        ValidateDailyEntryTemplate(template);
        using var document = JsonDocument.Parse(snapshotPayload);
        var entry = document.RootElement.GetProperty("DailyEntry");
        var amount = GetDecimal(entry, "Amount");
        var balance = GetDecimal(entry, "Balance");
        var currency = GetString(entry, "CurrencyName");
        // The sign picks the status word and Math.Abs the shown figure, so -1234.5 shows the first
        // word beside 1234.5; a missing or non-numeric Amount reads as 0 and gets the second word.
        var status = amount < 0 ? "عليكم" : "لكم";
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["{اسم الشركة}"] = string.IsNullOrWhiteSpace(companyName) ? string.Empty : $"*{companyName.Trim()}*",
            ["{المستند}"] = $"*({GetString(entry, "DocumentName")})*",
            ["{رقم المستند}"] = GetString(entry, "DocumentNumber"),
            ["{التاريخ}"] = GetDate(entry, "BusinessDate"),
            ["{حالة المبلغ}"] = status,
            ["{المبلغ}"] = Math.Abs(amount).ToString("#,0.####", YemeniCulture),
            ["{العملة}"] = currency,
            ["{الملاحظات}"] = GetString(entry, "Notes"),
            ["{الرصيد}"] = includeBalance ? FormatLegacyBalance(balance, currency) : string.Empty,
            ["{الحساب}"] = GetString(entry, "AccountName")
        };

        var rendered = TokenPattern.Replace(template, match => values[match.Value]);
        // Values come from snapshot data, so a brace inside Notes or a name also fails rendering,
        // as does an all-whitespace result.
        if (string.IsNullOrWhiteSpace(rendered) || ContainsUnexpandedTokens(rendered))
        {
            throw new ArgumentException("تعذر تجهيز إشعار اليومية: توجد متغيرات غير معبأة في النص.");
        }
        return rendered;
    }

    public static string FormatLegacyBalance(decimal balance, string currencyName)
    {
        // Zero has its own text; other balances show the magnitude with a sign-dependent word, and
        // every result starts with a space.
        if (balance == 0)
        {
            return " الرصيد/ صفر";
        }
        var formatted = Math.Abs(balance).ToString("#,0.####", YemeniCulture);
        return balance > 0
            ? $" الرصيد/ لكم: {formatted} {currencyName}"
            : $" الرصيد/ عليكم: {formatted} {currencyName}";
    }

    /// <summary>
    /// Missing or non-number properties read as 0; GetDecimal throws when the number does not fit a
    /// decimal.
    /// </summary>
    private static decimal GetDecimal(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal() : 0;

    /// <summary>
    /// Null or missing gives an empty string; any other kind, numbers included, uses its raw JSON
    /// text.
    /// </summary>
    private static string GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? value.ToString() : string.Empty;

    private static string GetDate(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return string.Empty;
        // Date strings readable as ISO dates become day-month-year; anything else keeps its raw
        // text.
        return value.ValueKind == JsonValueKind.String && value.TryGetDateTime(out var date)
            ? date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : value.ToString();
    }
}
