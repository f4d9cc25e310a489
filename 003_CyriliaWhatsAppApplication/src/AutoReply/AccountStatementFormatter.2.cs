/*
 * Formats account statements for the auto-reply. FormatSummary builds a short Arabic text with
 * per-currency side labels, in the same way as the balance formatter. BuildDetailedDocument maps
 * statement lines to a nine-column table inside a StructuredDocument, together with an
 * account-data section. Amounts use ar-YE formatting with up to four decimals, while dates and
 * document numbers use the invariant culture. Closing-balance rows get their amount spelled out in
 * words in the notes column.
 */
using System.Globalization;
using System.Text;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Numbers;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AccountStatementFormatter
{
    private static readonly CultureInfo ArabicYemen = new("ar-YE");
    public static string FormatSummary(AccountSummaryBalanceSnapshot snapshot)
    {
        if (snapshot.Lines.Count == 0) return "لا يوجد حركة";
        var builder = new StringBuilder();
        builder.Append("عميلنا: ").AppendLine(snapshot.AccountName);
        builder.Append("رقم حسابكم: ").AppendLine(snapshot.AccountNumber ?? string.Empty);
        builder.AppendLine(snapshot.Caption);
        foreach (var line in snapshot.Lines)
            builder.Append(line.Amount > 0 ? "لكم:" : "عليكم:").Append(' ').Append(Math.Abs(line.Amount).ToString("#,0.####", ArabicYemen)).Append(' ').AppendLine(line.CurrencyName);
        return builder.ToString().TrimEnd();
    }

    public static StructuredDocument BuildDetailedDocument(AccountStatementSnapshot snapshot, string caption)
    {
        // Each row's nine cells follow the header order below, and a missing running balance,
        // date, document name or number becomes an empty cell.
        var rows = snapshot.Lines.Select(static line => (IReadOnlyList<string>)[FormatAmount(line.Debit), FormatAmount(line.Credit), line.RunningBalance is null ? string.Empty : FormatAmount(line.RunningBalance.Value), line.BalanceState, line.CurrencyName, line.BusinessDate?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty, line.DocumentName ?? string.Empty, line.DocumentNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, BuildNotes(line)]).ToArray();
        return new StructuredDocument("كشف حساب " + snapshot.AccountName, caption, [new DocumentSection("بيانات الحساب", [new DocumentField("اسم الحساب", snapshot.AccountName, true), new DocumentField("رقم الحساب", snapshot.AccountNumber ?? string.Empty), new DocumentField("الفترة", caption)])], [new DocumentTable(["مدين", "دائن", "الرصيد", "حالته", "العملة", "التاريخ", "المستند", "رقمه", "البيان"], rows)], "تم إنشاء الكشف من Snapshot بيانات القراءة المالية وقت تنفيذ الطلب.");
    }
    private static string BuildNotes(AccountStatementLine line)
    {
        if (line.Kind != AccountStatementRowKind.ClosingBalance) return line.Notes ?? string.Empty;
        // Closing rows carry their amount on one side only, and a positive debit wins. For
        // example, debit 0 and credit 500 gives 500 with the "لكم" prefix.
        var amount = line.Debit > 0 ? line.Debit : line.Credit;
        if (amount == 0) return "صفر";
        return (line.Debit > 0 ? "عليكم " : "لكم ") + LegacyArabicNumberToWords.Read(amount, true) + " " + line.CurrencyName + " لا غير";
    }
    /// <summary>
    /// Zero skips the culture-specific format and is always printed as a plain "0".
    /// </summary>
    private static string FormatAmount(decimal value) => value == 0 ? "0" : value.ToString("#,0.####", ArabicYemen);
}
