/*
 * Turns an account balance snapshot into an Arabic text reply. The reply opens with the account
 * name, the account number and the as-of date, then gives one line per currency with a side label
 * and the absolute amount. An empty line list returns a fixed message instead.
 */
using System.Globalization;
using System.Text;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AccountBalanceTextFormatter
{
    private static readonly CultureInfo ArabicYemen = new("ar-YE");

    public static string Format(AccountBalanceSnapshot snapshot)
    {
        Guard.NotNull(snapshot);
        if (snapshot.Lines.Count == 0)
        {
            return "لا توجد أرصدة على الحساب حالياً.";
        }

        var date = snapshot.AsOfBusinessDate.ToDateTime(TimeOfDay.MinValue);
        var builder = new StringBuilder();
        builder.Append("عميلنا: ").AppendLine(snapshot.AccountName);
        builder.Append("رقم حسابكم: ").AppendLine(snapshot.AccountNumber ?? string.Empty);
        builder.Append("رصيد حسابكم حتى يوم ").Append(date.ToString("dddd", ArabicYemen)).Append(' ').AppendLine(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        foreach (var line in snapshot.Lines)
        {
            // Only strictly positive amounts get the first label; zero and negative amounts get
            // the second, and the sign is dropped.
            builder.Append(line.Amount > 0 ? "لكم:" : "عليكم:").Append(' ').Append(Math.Abs(line.Amount).ToString("#,0.####", ArabicYemen)).Append(' ').AppendLine(line.CurrencyName);
        }
        return builder.ToString().TrimEnd();
    }
}
