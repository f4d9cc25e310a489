/*
 * Turns transfer values into message text. Render replaces fixed placeholder tokens in a caller's
 * template. When the template is null, empty or whitespace, it builds a built-in line-by-line
 * layout instead, chosen by the template kind. Both paths format the amount with the ar-YE culture
 * and leave out the balance unless includeBalance is set. Both also add a non-blank suffix,
 * trimmed and wrapped in asterisks, on its own line, and can end with the entry time text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TransferTemplateFormatter
{
    /// <summary>
    /// With the "#,0.####" pattern, thousands are grouped and up to four decimals are kept. For
    /// example, 1234.5 is shown as 1,234.5 using this culture's separators.
    /// </summary>
    private static readonly CultureInfo YemeniCulture = new("ar-YE");

    public static string Render(
        TransferTemplateKind kind,
        string template,
        TransferTemplateValues values,
        bool includeBalance,
        string? suffix = null,
        bool appendEnterTime = false)
    {
        Guard.NotNull(values, nameof(values));

        if (string.IsNullOrWhiteSpace(template))
        {
            return RenderLegacyFallback(kind, values, includeBalance, suffix, appendEnterTime);
        }

        // A blank company name gives an empty replacement rather than a pair of bare asterisks.
        string companyName = string.IsNullOrWhiteSpace(values.CompanyName)
            ? string.Empty
            : "*" + values.CompanyName.Trim() + "*";

        // Keys must match the template text exactly, using ordinal comparison. Null optional
        // fields become empty strings. The date is written with a two-digit day, a two-digit month
        // and a four-digit year, joined by hyphens, whatever the current culture is.
        Dictionary<string, string> replacements = new(StringComparer.Ordinal)
        {
            ["{اسم الشركة}"] = companyName,
            ["{مبلغ الحوالة}"] = values.Amount.ToString("#,0.####", YemeniCulture),
            ["{عملة الحوالة}"] = values.CurrencyName,
            ["{التاريخ}"] = values.BusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            ["{المصدر}"] = values.SourceName ?? string.Empty,
            ["{الجهة}"] = values.PartyName,
            ["{المستلم}"] = values.ReceiverName ?? string.Empty,
            ["{المرسل}"] = values.SenderName ?? string.Empty,
            ["{الحساب}"] = values.AccountName,
            ["{الملاحظات}"] = values.Notes ?? string.Empty,
            ["{الرقم العام او الإكسبرس او الإكسبرس المرجعي}"] = values.PublicOrReferenceNumber,
            ["{خدمات التحويل}"] = values.TransferServiceText ?? string.Empty,
            ["{الرصيد}"] = includeBalance ? values.BalanceText : string.Empty,
        };

        string rendered = template;
        // Tokens are replaced one after another on the text already substituted. Braced text that
        // matches no key stays as written.
        foreach (KeyValuePair<string, string> item in replacements)
        {
            rendered = TextCompat.Replace(rendered, item.Key, item.Value, StringComparison.Ordinal);
        }

        rendered = AppendSuffix(rendered, suffix);
        // The entry time comes after the suffix, on its own line. It is added only when requested
        // and not blank.
        if (appendEnterTime && !string.IsNullOrWhiteSpace(values.EnterTimeText))
        {
            rendered += Environment.NewLine + values.EnterTimeText;
        }

        return rendered;
    }

    private static string RenderLegacyFallback(
        TransferTemplateKind kind,
        TransferTemplateValues values,
        bool includeBalance,
        string? suffix,
        bool appendEnterTime)
    {
        List<string> lines = new();

        if (!string.IsNullOrWhiteSpace(values.CompanyName))
        {
            lines.Add("*" + values.CompanyName.Trim() + "*");
        }

        string amount = values.Amount.ToString("#,0.####", YemeniCulture);
        // The Disbursed kind gets the receive heading and the source line. Every other kind gets
        // the send heading, an optional transfer service line and the party line.
        if (kind == TransferTemplateKind.Disbursed)
        {
            lines.Add("*(استلام حوالة)*");
            lines.Add("لكم حوالة " + amount + " " + values.CurrencyName);
            lines.Add(" مقابل حوالة واردة عن طريق:" + (values.SourceName ?? string.Empty));
        }
        else
        {
            lines.Add("*(ارسال حوالة)*");
            lines.Add("عليكم حوالة " + amount + " " + values.CurrencyName);
            if (!string.IsNullOrWhiteSpace(values.TransferServiceText))
            {
                lines.Add(values.TransferServiceText);
            }

            lines.Add(" مقابل تحويل حوالة من حسابكم لدينا إلى:" + values.PartyName);
        }

        lines.Add("مبلغ الحوالة:" + amount);
        lines.Add("عملة الحوالة:" + values.CurrencyName);
        lines.Add("المستلم:" + (values.ReceiverName ?? string.Empty));
        lines.Add("المرسل:" + (values.SenderName ?? string.Empty));
        lines.Add("الحساب:" + values.AccountName);
        lines.Add("رقم الحوالة:" + values.PublicOrReferenceNumber);

        // Unlike the template path, a blank balance adds no line even when includeBalance is true.
        if (includeBalance && !string.IsNullOrWhiteSpace(values.BalanceText))
        {
            lines.Add(values.BalanceText);
        }

        if (!string.IsNullOrWhiteSpace(suffix))
        {
            lines.Add("*" + suffix.Trim() + "*");
        }

        if (appendEnterTime && !string.IsNullOrWhiteSpace(values.EnterTimeText))
        {
            lines.Add(values.EnterTimeText);
        }

        // Lines are joined with the platform's newline, and no newline is added at the end.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A null or whitespace suffix returns the text unchanged.
    /// </summary>
    private static string AppendSuffix(string text, string? suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return text;
        }

        return text + Environment.NewLine + "*" + suffix.Trim() + "*";
    }
}
