/*
 * Renders template text with fixed sample values for every known placeholder and exposes that
 * placeholder list. The list is also the token set that MessageTemplateTokenValidator accepts.
 */
namespace Cyrilia.WhatsApp.Application.Templates;

using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Compatibility;
using System;
using System.Collections.Generic;
using System.Linq;

public static class MessageTemplatePreview
{
    /// <summary>
    /// Both the placeholder set and the default sample values live here. The money and balance
    /// entries are formatted with null options, and RenderSample replaces them with values
    /// formatted using the caller's options.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SampleValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["{اسم الشركة}"] = "شركة الاختبار",
            ["{مبلغ الحوالة}"] = "1,250.5",
            ["{عملة الحوالة}"] = "ريال",
            ["{الجهة}"] = "فرع صنعاء",
            ["{الحساب}"] = "ACC-27143",
            ["{الرقم العام او الإكسبرس او الإكسبرس المرجعي}"] = "PUB-884211",
            ["{المستند}"] = "*(حركة يومية)*",
            ["{رقم المستند}"] = "12345",
            ["{التاريخ}"] = "2023-10-10",
            ["{حالة المبلغ}"] = "لكم",
            ["{المبلغ}"] = MoneyTextFormatter.Format(400000m, null),
            ["{العملة}"] = "ريال يمني",
            ["{الملاحظات}"] = "ملاحظات تجريبية",
            ["{الرصيد}"] =
                TemplateFormatter.FormatLegacyBalance(400000m, "ريال يمني", null)
        };

    /// <summary>
    /// A null text renders as an empty string. Any brace token that is not a key here stays
    /// unchanged in the output.
    /// </summary>
    public static string RenderSample(
        string? text,
        MoneyFormatOptions? formatOptions = null)
    {
        var rendered = text ?? string.Empty;
        // Works on a per-call copy, so the shared dictionary is never changed by the
        // option-dependent overrides below.
        var values = SampleValues
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);

        // For example, with options this entry becomes MoneyTextFormatter.Format(400000m, options)
        // instead of the null-options text stored in SampleValues.
        values["{المبلغ}"] = MoneyTextFormatter.Format(
            400000m,
            formatOptions);
        values["{مبلغ الحوالة}"] = MoneyTextFormatter.Format(
            1250.5m,
            formatOptions);
        values["{الرصيد}"] =
            TemplateFormatter.FormatLegacyBalance(
                400000m,
                "ريال يمني",
                formatOptions);

        // Each key is replaced ordinally wherever it occurs. Keys are exact, brace-wrapped
        // strings, so a similar but differently spelled token is not touched.
        foreach (var item in values)
        {
            rendered = TextCompat.Replace(
                rendered,
                item.Key,
                item.Value,
                StringComparison.Ordinal);
        }

        return rendered;
    }

    /// <summary>
    /// Builds a new array from the keys on each access.
    /// </summary>
    public static IReadOnlyList<string> Tokens => SampleValues.Keys.ToArray();
}
