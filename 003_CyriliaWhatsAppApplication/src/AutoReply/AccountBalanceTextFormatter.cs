/*
 * Turns an account balance snapshot into a plain-text Arabic reply. The reply has a header with
 * the account name, the account number and the as-of date, then one line per currency with a side
 * label and the absolute amount.
 */
using System.Text;

using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AccountBalanceTextFormatter
{
    /// <summary>
    /// Created once and reused so every call formats the weekday name with the same ar-YE culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ArabicYemen = new("ar-YE");

    public static string Format(AccountBalanceSnapshot snapshot, MoneyFormatOptions? formatOptions = null)
    {
        Guard.NotNull(snapshot, nameof(snapshot));

        // An empty line list returns a fixed no-balances message before any header is built.
        if (snapshot.Lines.Count == 0)
        {
            return "لا توجد أرصدة على الحساب حالياً.";
        }

        // The business date becomes a midnight DateTime. Its weekday name uses ar-YE, while the
        // numeric date stays invariant yyyy-MM-dd.
        var date = snapshot.AsOfBusinessDate.ToDateTime(TimeOfDay.MinValue);
        var builder = new StringBuilder();
        builder.Append("عميلنا: ").AppendLine(snapshot.AccountName);
        builder.Append("رقم حسابكم: ").AppendLine(snapshot.AccountNumber ?? string.Empty);
        builder.Append("رصيد حسابكم حتى يوم ")
            .Append(date.ToString("dddd", ArabicYemen))
            .Append(' ')
            .AppendLine(date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        foreach (var line in snapshot.Lines)
        {
            // Amounts above zero take the first label; zero and negative amounts take the second.
            // The printed figure is always the absolute value, so -250 prints as 250 with the
            // second label.
            builder.Append(line.Amount > 0 ? "لكم:" : "عليكم:")
                .Append(' ')
                .Append(MoneyTextFormatter.Format(Math.Abs(line.Amount), formatOptions))
                .Append(' ')
                .AppendLine(line.CurrencyName);
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }
}
