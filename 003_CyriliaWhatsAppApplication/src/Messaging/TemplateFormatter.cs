/*
 * Renders daily-entry notification text from a template of brace-delimited tokens and a JSON
 * snapshot. Validation accepts only a fixed set of tokens and rejects any stray brace. Rendering
 * then reads the snapshot's DailyEntry object, maps each token to a value, substitutes every
 * match, and rejects empty output or output that still has braces. Money formatting is passed in
 * as a delegate, so one core serves both the configurable formatter and a fixed culture pattern
 * for frozen entries. The balance wording is shared with a separate legacy entry point.
 */
using System.Globalization;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Application.Formatting;
using System.Text.RegularExpressions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplateFormatter
{
    public static readonly CultureInfo YemeniCulture = new("ar-YE");

    /// <summary>
    /// A token is an opening brace, one or more characters that are not braces or line breaks, and
    /// a closing brace. Nested or multi-line braces never match, so they stay behind for the
    /// stray-brace checks.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{[^{}\r\n]+\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Ordinal comparison, so a token must match these keys code point for code point.
    /// </summary>
    private static readonly HashSet<string> DailyTokens = new(StringComparer.Ordinal)
    {
        "{اسم الشركة}", "{المستند}", "{رقم المستند}", "{التاريخ}",
        "{حالة المبلغ}", "{المبلغ}", "{العملة}", "{الملاحظات}", "{الرصيد}", "{الحساب}"
    };

    /// <summary>
    /// Throws on a null or whitespace template, or on any matched token outside the allowed set.
    /// </summary>
    public static void ValidateDailyEntryTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template) ||
            TokenPattern.Matches(template).Cast<Match>().Any(x => !DailyTokens.Contains(x.Value)))
            throw new ArgumentException("قالب اليومية يحتوي متغيرات غير مدعومة؛ اختر المتغيرات العربية من محرر القالب.");
        // With every valid token removed, any brace left is malformed. For example, in "a {x" the
        // text "{x" has no closing brace, does not match, and keeps its "{".
        var remainder = TokenPattern.Replace(template, string.Empty);
        if (remainder.Contains('{') || remainder.Contains('}'))
            throw new ArgumentException("صيغة متغيرات قالب اليومية غير مكتملة.");
    }

    /// <summary>
    /// Any brace counts, including literal braces that come in through substituted values.
    /// </summary>
    public static bool ContainsUnexpandedTokens(string? text)
        => text is not null && (text.Contains('{') || text.Contains('}'));

    public static string RenderDailyEntry(string template, string snapshotPayload, bool includeBalance, string companyName, MoneyFormatOptions? formatOptions = null)
        => RenderDailyEntryCore(template, snapshotPayload, includeBalance, companyName, amount => MoneyTextFormatter.Format(amount, formatOptions));

    /// <summary>
    /// With no options, amounts use the "#,0.####" pattern in YemeniCulture: digits are grouped and
    /// at most four decimals are kept. With options, this does the same as RenderDailyEntry.
    /// </summary>
    public static string RenderFrozenDailyEntry(string template, string snapshotPayload, bool includeBalance, string companyName, MoneyFormatOptions? formatOptions)
        => formatOptions is null
            ? RenderDailyEntryCore(template, snapshotPayload, includeBalance, companyName, amount => amount.ToString("#,0.####", YemeniCulture))
            : RenderDailyEntry(template, snapshotPayload, includeBalance, companyName, formatOptions);

    private static string RenderDailyEntryCore(string template, string snapshotPayload, bool includeBalance, string companyName, Func<decimal, string> formatMoney)
    {
        Guard.NotNull(template, nameof(template));
        Guard.NotNull(snapshotPayload, nameof(snapshotPayload));
        // Validating first guarantees that every match replaced below has a key in the values map,
        // so the indexer cannot miss.
        ValidateDailyEntryTemplate(template);
        using var document = JsonDocument.Parse(snapshotPayload);
        // Throws if the root is not an object or has no DailyEntry property.
        var daily = document.RootElement.GetProperty("DailyEntry");
        var amount = GetDecimal(daily, "Amount");
        var balance = GetDecimal(daily, "Balance");
        var currency = GetString(daily, "CurrencyName");
        // The sign only picks the wording and the amount is printed as its absolute value. Zero
        // takes the non-negative wording.
        var signedAmount = amount < 0 ? "عليكم" : "لكم";
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["{اسم الشركة}"] = string.IsNullOrWhiteSpace(companyName) ? string.Empty : "*" + companyName.Trim() + "*",
            ["{المستند}"] = "*(" + GetString(daily, "DocumentName") + ")*",
            ["{رقم المستند}"] = GetString(daily, "DocumentNumber"),
            ["{التاريخ}"] = GetDate(daily, "BusinessDate"),
            ["{حالة المبلغ}"] = signedAmount,
            ["{المبلغ}"] = formatMoney(Math.Abs(amount)),
            ["{العملة}"] = currency,
            ["{الملاحظات}"] = GetString(daily, "Notes"),
            ["{الرصيد}"] = includeBalance ? FormatBalance(balance, currency, formatMoney) : string.Empty,
            ["{الحساب}"] = GetString(daily, "AccountName")
        };
        // Values are inserted verbatim, so notes or names that contain a brace make the check
        // below fail the whole render.
        var result = TokenPattern.Replace(template, match => values[match.Value]);
        if (string.IsNullOrWhiteSpace(result) || ContainsUnexpandedTokens(result))
            throw new ArgumentException("تعذر تجهيز إشعار اليومية: توجد متغيرات غير معبأة في النص.");
        return result;
    }

    public static string FormatLegacyBalance(decimal balance, string currencyName, MoneyFormatOptions? formatOptions = null)
        => FormatBalance(balance, currencyName, amount => MoneyTextFormatter.Format(amount, formatOptions));

    private static string FormatBalance(decimal balance, string currencyName, Func<decimal, string> formatMoney)
    {
        // Exactly zero gets its own wording with no amount or currency. Every result starts with a
        // space.
        if (balance == 0) return " الرصيد/ صفر";
        var absolute = formatMoney(Math.Abs(balance));
        return balance > 0
            ? $" الرصيد/ لكم: {absolute} {currencyName}"
            : $" الرصيد/ عليكم: {absolute} {currencyName}";
    }

    /// <summary>
    /// A missing or non-numeric property yields 0, which then renders as a zero amount or balance.
    /// </summary>
    private static decimal GetDecimal(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDecimal() : 0m;

    /// <summary>
    /// For a string this returns its value. For numbers, booleans, objects or arrays it returns the
    /// raw JSON text.
    /// </summary>
    private static string GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null ? value.ToString() : string.Empty;

    /// <summary>
    /// A value that does not parse as a date-time, numbers included, is passed through as its raw
    /// text.
    /// </summary>
    private static string GetDate(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.TryGetDateTime(out var date)
            ? date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : element.TryGetProperty(name, out value)
                ? value.ToString()
                : string.Empty;
}
