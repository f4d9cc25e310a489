/*
 * Turns an auto-reply action code and its '#'-separated argument text into an
 * AutoReplyBusinessArguments record. Parse splits the text into trimmed tokens, then picks the
 * account, month, day, currency or date range by token position for the action. It reports bad
 * input through the record's error field rather than by throwing. Every result keeps the raw
 * tokens, and unknown action codes get only those tokens.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AutoReplyBusinessArgumentParser
{
    public static AutoReplyBusinessArguments Parse(string actionCode, string rawArgumentsText, int currentYear,
        int candidateAccountCount)
    {
        // Null or empty text gives no tokens. Otherwise "123 # 5" becomes ["123", "5"].
        var raw = string.IsNullOrEmpty(rawArgumentsText) ? Array.Empty<string>() :
            rawArgumentsText.Split('#').Select(x => x.Trim()).ToArray();

        if (actionCode is "Statement.Summary.Today" or "Statement.Summary.Month" or "Statement.Detailed.Week"
            or "Account.LastTransaction" or "Statement.Summary.Week" or "Currency.ExchangeRates"
            or "Statement.Detailed.Today" or "Statement.Detailed.Month" or "Account.Balance"
            or "Transfer.LastOutgoing" or "Transfer.LastIncoming" or "Account.BalanceConfirmation" or "Statement.Detailed.ToToday" or "Notifications.Outgoing.Today" or "Notifications.Outgoing.Month" or "Notifications.Incoming.Today" or "Notifications.Incoming.Month" or "Notifications.DailyEntries.Today" or "Notifications.DailyEntries.Month")
        {
            // The account token is read only when the caller has more than one candidate account.
            // With a single account, any tokens are kept in raw but not used as the account.
            var account = candidateAccountCount > 1 && raw.Length > 0 ? raw[0] : null;
            return New(actionCode, account, raw: raw);
        }

        if (actionCode == "Statement.Detailed.Period")
        {
            // The period token comes after the account when one is expected. So with two or more
            // accounts it is read from index 1, otherwise from index 0.
            var accountIndex = candidateAccountCount > 1 ? 1 : 0;
            var account = candidateAccountCount > 1 ? raw.ElementAtOrDefault(0) : null;
            if (!TryPeriod(raw.ElementAtOrDefault(accountIndex), currentYear, out var start, out var end))
                return New(actionCode, account, raw: raw, error: "صيغة الفترة غير صحيحة. استخدم يوم*شهر يوم*شهر.");

            return New(actionCode, account, start: start, end: end, raw: raw);
        }

        if (actionCode is "Statement.Detailed.SpecificMonth" or "Notifications.Outgoing.SpecificMonth" or "Report.Outgoing.SpecificMonth")
        {
            var monthToken = raw.ElementAtOrDefault(0);
            // For these actions the month comes first and the optional account follows it, the
            // reverse of the period layout.
            var account = candidateAccountCount > 1 ? raw.ElementAtOrDefault(1) : null;
            if (!TryMonth(monthToken, out var month))
                return New(actionCode, account, raw: raw, error: "رقم الشهر غير صحيح.");

            return New(actionCode, account, month: month, raw: raw);
        }

        if (actionCode == "Statement.Detailed.SpecificDayMonth")
        {
            var monthToken = raw.ElementAtOrDefault(0);
            var dayToken = raw.ElementAtOrDefault(1);
            var account = candidateAccountCount > 1 ? raw.ElementAtOrDefault(2) : null;
            // The day is checked against the month's length in currentYear, so day 29 of month 2
            // passes only in a leap year.
            if (!TryMonth(monthToken, out var month)
                || !int.TryParse(dayToken, NumberStyles.None, CultureInfo.InvariantCulture, out var day)
                || day < 1 || day > DateTime.DaysInMonth(currentYear, month))
                return New(actionCode, account, raw: raw, error: "الشهر أو اليوم غير صحيح.");

            return New(actionCode, account, month: month, day: day, raw: raw);
        }

        if (actionCode == "Statement.Detailed.CurrencyMonth")
        {
            var monthToken = raw.ElementAtOrDefault(0);
            var currencyToken = raw.ElementAtOrDefault(1);
            var account = candidateAccountCount > 1 ? raw.ElementAtOrDefault(2) : null;
            if (!TryMonth(monthToken, out var month))
                return New(actionCode, account, raw: raw, error: "رقم الشهر غير صحيح.");
            // Because NumberStyles.None rejects a sign, the <= 0 check only rules out zero. The
            // parsed month is still returned alongside this error.
            if (!long.TryParse(currencyToken, NumberStyles.None, CultureInfo.InvariantCulture, out var currencyId)
                || currencyId <= 0)
                return New(actionCode, account, month: month, raw: raw, error: "معرّف العملة غير صحيح.");

            return New(actionCode, account, month: month, currencyId: currencyId, raw: raw);
        }

        // Any other action code gets only the action code and raw tokens, with no account and no
        // error.
        return New(actionCode, raw: raw);
    }

    /// <summary>
    /// Unset fields stay null, and a null raw becomes an empty list. No path in Parse passes
    /// parity, so it is always false here.
    /// </summary>
    private static AutoReplyBusinessArguments New(string action, string? account = null, int? month = null,
        int? day = null, long? currencyId = null, BusinessDate? start = null, BusinessDate? end = null,
        IReadOnlyList<string>? raw = null, bool parity = false, string? error = null) =>
        new(action, account, month, day, currencyId, start, end, raw ?? Array.Empty<string>(), parity, error);

    private static bool TryMonth(string? token, out int month)
    {
        // NumberStyles.None rejects signs, spaces and separators, and a null token also fails.
        if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out month))
            return false;
        return month is >= 1 and <= 12;
    }

    private static bool TryPeriod(string? token, int year, out BusinessDate start, out BusinessDate end)
    {
        start = end = default;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        // A period such as "5*3 20*3" splits on spaces into two day*month tokens.
        var parts = token.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        return parts.Length == 2
            && TryDayMonth(parts[0], year, out start)
            && TryDayMonth(parts[1], year, out end)
            && end >= start;
    }

    private static bool TryDayMonth(string token, int year, out BusinessDate date)
    {
        date = default;
        var parts = token.Split('*');
        // Each token must be exactly day*month, with the day bounded by that month's real length
        // in the given year.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var day)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            || month is < 1 or > 12
            || day < 1 || day > DateTime.DaysInMonth(year, month))
            return false;
        date = new BusinessDate(year, month, day);
        return true;
    }
}
