/*
 * Supplies fixed sample values for the brace-delimited placeholders a message template may
 * contain, so a template can be rendered as a preview. The same key set defines which placeholders
 * count as known, and MessageTemplateTokenValidator uses it to flag unknown tokens in template
 * text.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Templates;

public static class MessageTemplatePreview
{
    private static readonly IReadOnlyDictionary<string, string> SampleValues = new Dictionary<string, string>(StringComparer.Ordinal)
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
        ["{المبلغ}"] = Math.Abs(400000).ToString("#,0.####", Cyrilia.WhatsApp.Application.Messaging.TemplateFormatter.YemeniCulture),
        ["{العملة}"] = "ريال يمني",
        ["{الملاحظات}"] = "ملاحظات تجريبية",
        ["{الرصيد}"] = Cyrilia.WhatsApp.Application.Messaging.TemplateFormatter.FormatLegacyBalance(400000m, "ريال يمني"),
        ["{الحساب}"] = "ACC-27143"
    };

    public static string RenderSample(string text)
    {
        // A null template renders as an empty string, not an exception.
        var result = text ?? string.Empty;
        // Each key, braces included, goes to TextCompat.Replace with ordinal comparison, so only
        // exact matches are substituted.
        foreach (var item in SampleValues)
            result = TextCompat.Replace(result, item.Key, item.Value, StringComparison.Ordinal);
        return result;
    }

    /// <summary>
    /// The keys keep their braces, matching what the validator's pattern captures; ToArray returns
    /// a new array on each read.
    /// </summary>
    public static IReadOnlyList<string> Tokens => SampleValues.Keys.ToArray();
}
