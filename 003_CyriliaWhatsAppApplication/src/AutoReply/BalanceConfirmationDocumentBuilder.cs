/*
 * Builds a balance-confirmation document from an account balance snapshot. It has account fields,
 * a descriptive period line, one table row per currency line, and optional company subtitle and
 * confirmation footer.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Numbers;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class BalanceConfirmationDocumentBuilder
{
    /// <summary>
    /// formatOptions is passed unchanged to every money formatting and rounding call, so all
    /// columns and the amount in words follow the same options.
    /// </summary>
    public static StructuredDocument Build(
        AccountBalanceSnapshot snapshot,
        string confirmationMessage,
        string companyName,
        MoneyFormatOptions? formatOptions = null)
    {
        Compatibility.Guard.NotNull(snapshot, nameof(snapshot));

        // A null account number is shown as an empty string. The as-of date uses the invariant
        // culture so its digits and separators don't vary with the thread culture.
        var fields = new List<DocumentField>
        {
            new("العميل", snapshot.AccountName, Emphasize: true),
            new("رقم الحساب", snapshot.AccountNumber ?? string.Empty),
            new("حتى يوم", snapshot.AsOfBusinessDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)),
        };

        var rows = snapshot.Lines.Select(line =>
        {
            // The sign chooses the column: -1500 fills debit with 1500 and credit with a formatted
            // zero, while +1500 does the reverse. A zero amount shows zero in both columns.
            var debit = line.Amount < 0 ? MoneyTextFormatter.Format(Math.Abs(line.Amount), formatOptions) : MoneyTextFormatter.Format(0, formatOptions);
            var credit = line.Amount > 0 ? MoneyTextFormatter.Format(Math.Abs(line.Amount), formatOptions) : MoneyTextFormatter.Format(0, formatOptions);
            // The absolute amount is rounded with the same options before being read as words, so
            // the words match the shown figure. Negative and positive amounts get different
            // prefixes, and zero gets a fixed word.
            var statement = line.Amount < 0
                ? $"عليكم {LegacyArabicNumberToWords.Read(MoneyTextFormatter.RoundAmount(Math.Abs(line.Amount), formatOptions))} {line.CurrencyName} لا غير"
                : line.Amount > 0
                    ? $"لكم {LegacyArabicNumberToWords.Read(MoneyTextFormatter.RoundAmount(Math.Abs(line.Amount), formatOptions))} {line.CurrencyName} لا غير"
                    : "صفر";
            return (IReadOnlyList<string>)new[] { line.CurrencyName, debit, credit, statement };
        }).ToArray();

        // The subtitle and footer are trimmed, or null when blank or whitespace.
        return new StructuredDocument(
            Title: "مصادقة رصيد",
            Subtitle: string.IsNullOrWhiteSpace(companyName) ? null : companyName.Trim(),
            Sections:
            [
                new DocumentSection("بيانات الحساب", fields),
                new DocumentSection(
                    "الفترة",
                    [
                        new DocumentField("الوصف", $"وأرصدتكم لدينا حتى يوم {snapshot.AsOfBusinessDate:dd-MM-yyyy}م كالتالي"),
                    ]),
            ],
            Tables: [new DocumentTable(["العملة", "مدين", "دائن", "البيان"], rows)],
            Footer: string.IsNullOrWhiteSpace(confirmationMessage) ? null : confirmationMessage.Trim());
    }
}
