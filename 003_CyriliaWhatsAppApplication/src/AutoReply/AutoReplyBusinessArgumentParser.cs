/*
 * Turns the '#'-separated argument text of an auto-reply command into an
 * AutoReplyBusinessArguments value, picking the argument layout by action code. Parse splits and
 * trims the text, then reads tokens by position. An account token is read only when
 * candidateAccountCount is above one, and its position differs per action. Months, days and
 * periods are checked through TryMonth, TryPeriod and TryDayMonth against currentYear. Invalid
 * input does not throw here; the result carries an error message and the raw tokens instead.
 */
using Cyrilia.WhatsApp.Compatibility;
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AutoReplyBusinessArgumentParser
{
    public static AutoReplyBusinessArguments Parse(
        string actionCode,
        string rawArgumentsText,
        int currentYear,
        int candidateAccountCount)
    {
        // Null or empty text gives no arguments; otherwise "A # B" becomes ["A", "B"], and empty
        // segments stay as empty strings.
        var args = string.IsNullOrEmpty(rawArgumentsText) ? Array.Empty<string>() : rawArgumentsText.Split('#').Select(x => x.Trim()).ToArray();
        // These actions take nothing beyond an optional leading account token.
        if (actionCode is "Statement.Summary.Today" or "Statement.Summary.Week" or "Statement.Summary.Month"
            or "Statement.Detailed.Today" or "Statement.Detailed.Week" or "Statement.Detailed.Month"
            or "Account.Balance" or "Account.LastTransaction" or "Currency.ExchangeRates" or "Transfer.LastOutgoing"
            or "Transfer.LastIncoming" or "Account.BalanceConfirmation" or "Statement.Detailed.ToToday"
            or "Notifications.Outgoing.Today" or "Notifications.Outgoing.Month" or "Notifications.Incoming.Today"
            or "Notifications.Incoming.Month" or "Notifications.DailyEntries.Today" or "Notifications.DailyEntries.Month")
        {
            // With one or zero candidate accounts the first argument is ignored, since there is no
            // account to choose.
            string? account = candidateAccountCount > 1 && args.Length > 0 ? args[0] : null;
            return New(actionCode, account, raw: args);
        }
        if (actionCode == "Statement.Detailed.Period")
        {
            // Example with two accounts: "1#5*3 10*3" gives account "1" and a period from day 5 to
            // day 10 of month 3 in currentYear.
            var dayToken = candidateAccountCount > 1 ? args.ElementAtOrDefault(1) : args.ElementAtOrDefault(0);
            var accountToken = candidateAccountCount > 1 ? args.ElementAtOrDefault(0) : null;
            if (!TryPeriod(dayToken, currentYear, out var start, out var end))
                return New(actionCode, accountToken, error: "صيغة الفترة غير صحيحة. استخدم يوم*شهر يوم*شهر.", raw: args);
            return New(actionCode, accountToken, start: start, end: end, raw: args);
        }
        if (actionCode is "Statement.Detailed.SpecificMonth" or "Notifications.Outgoing.SpecificMonth" or "Report.Outgoing.SpecificMonth")
        {
            // Here the month comes first and the account token, if any, second.
            var accountToken = candidateAccountCount > 1 ? args.ElementAtOrDefault(1) : null;
            if (!TryMonth(args.ElementAtOrDefault(0), out var month))
                return New(actionCode, accountToken, error: "رقم الشهر غير صحيح.", raw: args);
            return New(actionCode, accountToken, month: month, raw: args);
        }
        if (actionCode == "Statement.Detailed.SpecificDayMonth")
        {
            var monthToken = args.ElementAtOrDefault(0);
            var dayToken = args.ElementAtOrDefault(1);
            var accountToken = candidateAccountCount > 1 ? args.ElementAtOrDefault(2) : null;
            // Day is checked against the month length in currentYear, so 29 in month 2 passes only
            // in a leap year; TryMonth runs first, so DaysInMonth never sees a bad month.
            if (!TryMonth(monthToken, out var month) || !int.TryParse(dayToken, NumberStyles.None, CultureInfo.InvariantCulture, out var day) || day < 1 || day > DateTime.DaysInMonth(currentYear, month))
                return New(actionCode, accountToken, error: "الشهر أو اليوم غير صحيح.", raw: args);
            return New(actionCode, accountToken, month: month, day: day, raw: args);
        }
        if (actionCode == "Statement.Detailed.CurrencyMonth")
        {
            var monthToken = args.ElementAtOrDefault(0);
            var currencyToken = args.ElementAtOrDefault(1);
            var accountToken = candidateAccountCount > 1 ? args.ElementAtOrDefault(2) : null;
            if (!TryMonth(monthToken, out var month)) return New(actionCode, accountToken, error: "رقم الشهر غير صحيح.", raw: args);
            // A zero, signed or non-numeric currency id fails, and the already parsed month is
            // still returned with the error.
            if (!long.TryParse(currencyToken, NumberStyles.None, CultureInfo.InvariantCulture, out var currencyId) || currencyId <= 0)
                return New(actionCode, accountToken, month: month, error: "معرّف العملة غير صحيح.", raw: args);
            return New(actionCode, accountToken, month: month, currencyId: currencyId, raw: args);
        }
        // Unrecognised action codes get no account and no error, only the raw tokens.
        return New(actionCode, null, raw: args);
    }

    /// <summary>
    /// Builds the result in one place so every branch gets an empty list when no raw arguments are
    /// given.
    /// </summary>
    private static AutoReplyBusinessArguments New(
        string action,
        string? account,
        int? month = null,
        int? day = null,
        long? currencyId = null,
        BusinessDate? start = null,
        BusinessDate? end = null,
        IReadOnlyList<string>? raw = null,
        bool parity = false,
        string? error = null) =>
        new(action, account, month, day, currencyId, start, end, raw ?? Array.Empty<string>(), parity, error);

    private static bool TryMonth(string? token, out int month)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "+3" or " 3" fail; a null
        // token also fails.
        if (int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out month)) return month is >= 1 and <= 12;
        return false;
    }

    private static bool TryPeriod(string? token, int year, out BusinessDate start, out BusinessDate end)
    {
        start = default;
        end = default;
        if (string.IsNullOrWhiteSpace(token)) return false;
        // A period is exactly two day*month tokens separated by spaces; repeated spaces between
        // them are dropped.
        var parts = token.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        if (parts.Length != 2) return false;
        if (!TryDayMonth(parts[0], year, out start) || !TryDayMonth(parts[1], year, out end)) return false;
        // A reversed period fails, while a one-day period with both dates equal passes.
        return end >= start;
    }

    private static bool TryDayMonth(string token, int year, out BusinessDate date)
    {
        date = default;
        var parts = token.Split('*');
        // Tokens are day first, then month, so "5*3" is day 5 of month 3; the month range check
        // comes before DaysInMonth, which would otherwise throw.
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var day)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        date = new BusinessDate(year, month, day);
        return true;
    }
}
