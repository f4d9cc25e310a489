/*
 * Turns an account balance snapshot into a balance-confirmation document with an account section,
 * a period description, a table with one row per balance line, and an optional closing message. A
 * blank company name or message becomes null, and other values are trimmed.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Numbers;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class BalanceConfirmationDocumentBuilder
{
    public static StructuredDocument Build(AccountBalanceSnapshot snapshot, string confirmationMessage, string companyName)
    {
        Guard.NotNull(snapshot, nameof(snapshot));
        // A missing account number shows as an empty string. The as-of date uses the invariant
        // culture so the digits and separators do not depend on the server locale.
        var accountFields = new List<DocumentField>
        {
            new("العميل", snapshot.AccountName, Prominent: true),
            new("رقم الحساب", snapshot.AccountNumber ?? string.Empty),
            new("حتى يوم", snapshot.AsOfBusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture))
        };
        var rows = snapshot.Lines.Select(line =>
        {
            // The sign of the amount picks the column. A negative amount goes under debit and a
            // positive one under credit, and the other column shows "0". For example, -1234.5
            // gives debit "1,234.5" and credit "0".
            var debit = line.Amount < 0 ? Math.Abs(line.Amount).ToString("#,0.####", CultureInfo.InvariantCulture) : "0";
            var credit = line.Amount > 0 ? Math.Abs(line.Amount).ToString("#,0.####", CultureInfo.InvariantCulture) : "0";
            // The wording follows the same sign test as the columns. A zero amount yields only
            // "صفر", with no currency name.
            var amountInWords = line.Amount < 0
                ? $"عليكم {LegacyArabicNumberToWords.Read(Math.Abs(line.Amount), true)} {line.CurrencyName} لا غير"
                : line.Amount > 0
                    ? $"لكم {LegacyArabicNumberToWords.Read(Math.Abs(line.Amount), true)} {line.CurrencyName} لا غير"
                    : "صفر";

            // The cast lets the rows match the table's row type.
            return (IReadOnlyList<string>)new[] { line.CurrencyName, debit, credit, amountInWords };
        }).ToArray();

        return new StructuredDocument(
            "مصادقة رصيد",
            string.IsNullOrWhiteSpace(companyName) ? null : companyName.Trim(),
            new[] {
                new DocumentSection("بيانات الحساب", accountFields),
                new DocumentSection("الفترة", new[] { new DocumentField("الوصف", $"وأرصدتكم لدينا حتى يوم {snapshot.AsOfBusinessDate:dd-MM-yyyy}م كالتالي") })
            },
            new[] { new DocumentTable(new[] { "العملة", "مدين", "دائن", "البيان" }, rows) },
            string.IsNullOrWhiteSpace(confirmationMessage) ? null : confirmationMessage.Trim(),
            null);
    }
}
