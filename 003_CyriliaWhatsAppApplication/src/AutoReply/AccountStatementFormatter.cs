/*
 * Builds two Arabic account-statement outputs: a short plain-text summary and a structured
 * document. The document has an account-info section and a nine-column table with one row per
 * statement line. Money cells go through MoneyTextFormatter with the caller's options, and
 * closing-balance rows get the amount spelled out in the notes column.
 */
using System.Globalization;
using System.Text;

using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Numbers;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AccountStatementFormatter
{
    public static string FormatSummary(AccountSummaryBalanceSnapshot snapshot, MoneyFormatOptions? formatOptions = null)
    {
        // An empty list gives a fixed no-movement message. Otherwise the caption replaces a dated
        // header, and side labels follow the same sign and absolute-value rule as the balance
        // reply.
        if (snapshot.Lines.Count == 0) return "لا يوجد حركة";
        var builder = new StringBuilder();
        builder.Append("عميلنا: ").AppendLine(snapshot.AccountName);
        builder.Append("رقم حسابكم: ").AppendLine(snapshot.AccountNumber ?? string.Empty);
        builder.AppendLine(snapshot.Caption);
        foreach (var line in snapshot.Lines)
            builder.Append(line.Amount > 0 ? "لكم:" : "عليكم:").Append(' ').Append(MoneyTextFormatter.Format(Math.Abs(line.Amount), formatOptions)).Append(' ').AppendLine(line.CurrencyName);
        return builder.ToString().TrimEnd();
    }

    public static StructuredDocument BuildDetailedDocument(AccountStatementSnapshot snapshot, string caption, MoneyFormatOptions? formatOptions = null)
    {
        // Each row's cell order must match the nine headers below. A null running balance, date,
        // document name or number becomes an empty cell, and dates use invariant dd-MM-yyyy.
        var rows = snapshot.Lines.Select(line => (IReadOnlyList<string>)
            [
                MoneyTextFormatter.Format(line.Debit, formatOptions),
                MoneyTextFormatter.Format(line.Credit, formatOptions),
                line.RunningBalance is { } balance ? MoneyTextFormatter.Format(balance, formatOptions) : string.Empty,
                line.BalanceState,
                line.CurrencyName,
                line.BusinessDate?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
                line.DocumentName ?? string.Empty,
                line.DocumentNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                BuildNotes(line, formatOptions)
            ]).ToArray();

        return new StructuredDocument(
            "كشف حساب " + snapshot.AccountName,
            caption,
            [
                new DocumentSection(
                    "بيانات الحساب",
                    [
                        new DocumentField("اسم الحساب", snapshot.AccountName, true),
                        new DocumentField("رقم الحساب", snapshot.AccountNumber ?? string.Empty),
                        new DocumentField("الفترة", caption)
                    ])
            ],
            [
                new DocumentTable(
                    ["مدين", "دائن", "الرصيد", "حالته", "العملة", "التاريخ", "المستند", "رقمه", "البيان"],
                    rows)
            ],
            "تم إنشاء الكشف من Snapshot بيانات القراءة المالية وقت تنفيذ الطلب.");
    }

    private static string BuildNotes(AccountStatementLine line, MoneyFormatOptions? formatOptions)
    {
        // Only closing-balance rows get generated text; other rows pass their notes through, with
        // null becoming empty.
        if (line.Kind != AccountStatementRowKind.ClosingBalance)
        {
            return line.Notes ?? string.Empty;
        }

        // Uses the debit when it is positive, otherwise the credit. For example, debit 0 and
        // credit 1500 picks 1500 with the credit-side prefix, and when both are zero the result is
        // the fixed zero word.
        var amount = line.Debit > 0 ? line.Debit : line.Credit;
        if (amount == 0)
        {
            return "صفر";
        }

        // The amount is rounded with the same options as the table cells before it is converted to
        // words.
        return (line.Debit > 0 ? "عليكم " : "لكم ")
            + LegacyArabicNumberToWords.Read(MoneyTextFormatter.RoundAmount(amount, formatOptions), true)
            + " " + line.CurrencyName + " لا غير";
    }
}
