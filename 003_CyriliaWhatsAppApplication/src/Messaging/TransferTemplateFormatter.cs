/*
 * Builds the text of a transfer notification. Render fills a caller template by swapping
 * placeholder tokens for the transfer's values. When the template is blank, it builds a fixed line
 * layout instead. Both paths can add a suffix wrapped in asterisks and then an entry-time line,
 * and they format the amount with the same money formatter.
 */
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TransferTemplateFormatter
{
    /// <summary>
    /// includeBalance, suffix and appendEnterTime act the same on both paths, except that here a
    /// hidden balance leaves its token as empty text.
    /// </summary>
    public static string Render(
        TransferTemplateKind kind,
        string template,
        TransferTemplateValues values,
        bool includeBalance,
        string? suffix = null,
        bool appendEnterTime = false,
        MoneyFormatOptions? formatOptions = null)
    {
        // Only values is required; a null, empty or whitespace template goes to the fixed layout.
        Guard.NotNull(values, nameof(values));

        if (string.IsNullOrWhiteSpace(template))
        {
            return RenderLegacyFallback(kind, values, includeBalance, suffix, appendEnterTime, formatOptions);
        }

        // The company name is trimmed and wrapped in asterisks, so "  X " becomes "*X*". A blank
        // name yields empty text, so its token disappears from the message.
        var companyText = string.IsNullOrWhiteSpace(values.CompanyName) ? string.Empty : "*" + values.CompanyName.Trim() + "*";
        // Tokens are matched ordinally. Optional names, notes and service text collapse to empty
        // text. The date is printed as two-digit day, two-digit month and four-digit year using
        // the invariant culture.
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["{اسم الشركة}"] = companyText,
            ["{مبلغ الحوالة}"] = MoneyTextFormatter.Format(values.Amount, formatOptions),
            ["{عملة الحوالة}"] = values.CurrencyName,
            ["{التاريخ}"] = values.BusinessDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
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

        var text = template;
        // Each pass rewrites the text left by the previous one. Tokens absent from the template
        // change nothing, and unknown brace text stays as written.
        foreach (var replacement in replacements)
        {
            text = TextCompat.Replace(text, replacement.Key, replacement.Value, StringComparison.Ordinal);
        }

        // The suffix is added before the entry time, so the entry time, when present, is always
        // the last line.
        text = AppendSuffix(text, suffix);

        if (appendEnterTime && !string.IsNullOrWhiteSpace(values.EnterTimeText))
        {
            text = text + Environment.NewLine + values.EnterTimeText;
        }

        return text;
    }

    /// <summary>
    /// The lines are, in order: an optional company line, a header and an amount line chosen by
    /// kind, labelled detail lines, an optional balance, the suffix and the entry time. They are
    /// joined with newlines.
    /// </summary>
    private static string RenderLegacyFallback(
        TransferTemplateKind kind,
        TransferTemplateValues values,
        bool includeBalance,
        string? suffix,
        bool appendEnterTime,
        MoneyFormatOptions? formatOptions)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(values.CompanyName))
        {
            lines.Add("*" + values.CompanyName.Trim() + "*");
        }

        var amountText = MoneyTextFormatter.Format(values.Amount, formatOptions);
        // Any kind other than Disbursed takes the sending branch, which alone can add a non-blank
        // transfer-service line before the party line.
        if (kind == TransferTemplateKind.Disbursed)
        {
            lines.Add("*(استلام حوالة)*");
            lines.Add("لكم حوالة " + amountText + " " + values.CurrencyName);
            lines.Add(" مقابل حوالة واردة عن طريق:" + (values.SourceName ?? string.Empty));
        }
        else
        {
            lines.Add("*(ارسال حوالة)*");
            lines.Add("عليكم حوالة " + amountText + " " + values.CurrencyName);
            if (!string.IsNullOrWhiteSpace(values.TransferServiceText))
            {
                lines.Add(values.TransferServiceText);
            }

            lines.Add(" مقابل تحويل حوالة من حسابكم لدينا إلى:" + values.PartyName);
        }

        // These labelled lines are emitted even when their value is empty, leaving just the label.
        lines.Add("مبلغ الحوالة:" + amountText);
        lines.Add("عملة الحوالة:" + values.CurrencyName);
        lines.Add("المستلم:" + (values.ReceiverName ?? string.Empty));
        lines.Add("المرسل:" + (values.SenderName ?? string.Empty));
        lines.Add("الحساب:" + values.AccountName);
        lines.Add("رقم الحوالة:" + values.PublicOrReferenceNumber);

        // Unlike the template path, a blank or hidden balance drops the whole line.
        if (includeBalance && !string.IsNullOrWhiteSpace(values.BalanceText))
        {
            lines.Add(values.BalanceText!);
        }

        if (!string.IsNullOrWhiteSpace(suffix))
        {
            lines.Add("*" + suffix.Trim() + "*");
        }

        if (appendEnterTime && !string.IsNullOrWhiteSpace(values.EnterTimeText))
        {
            lines.Add(values.EnterTimeText!);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A blank suffix returns the text unchanged. Otherwise " Thanks " adds a newline followed by
    /// "*Thanks*".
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
