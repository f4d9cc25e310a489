/*
 * Maps an auto-reply action code to a statement scope holding a start date, an end date, a flag,
 * an optional currency id and an Arabic period label, all worked out from the given business date.
 * Codes that need caller arguments match only when those arguments are present. When they are
 * missing, the code falls to the default arm and throws, the same as an unknown code.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AutoReplyStatementScopeResolver
{
    public static AutoReplyStatementScope Resolve(string actionCode, AutoReplyBusinessArguments args, BusinessDate businessDate)
    {
        // Week starts seven days before the business date, so 15-03 gives a range from 08-03 to
        // 15-03. Month starts on day 1 of the business date's month. ToToday is the only case with
        // a null start and a false flag. SpecificMonth and CurrencyMonth always use the business
        // date's year and end on the last day from DaysInMonth, so month 2 of 2024 ends on day 29.
        // A month outside 1–12 makes DaysInMonth throw. CurrencyMonth is the only case that passes
        // a currency id.
        return actionCode switch
        {
            "Statement.Detailed.Today" => new AutoReplyStatementScope(businessDate, businessDate, true, null, $"خلال يوم {businessDate:dd-MM-yyyy}"),
            "Statement.Detailed.Week" => new AutoReplyStatementScope(businessDate.AddDays(-7), businessDate, true, null, $"خلال الفترة من {businessDate.AddDays(-7):dd-MM-yyyy} الى {businessDate:dd-MM-yyyy}"),
            "Statement.Detailed.Month" => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, businessDate.Month, 1), businessDate, true, null, $"خلال شهر {businessDate.Month}/{businessDate.Year}"),
            "Statement.Detailed.Period" when args.PeriodStart is { } start && args.PeriodEnd is { } end => new AutoReplyStatementScope(start, end, true, null, $"خلال الفترة من {start:dd-MM-yyyy} الى {end:dd-MM-yyyy}"),
            "Statement.Detailed.SpecificMonth" when args.Month is { } month => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, month, 1), new BusinessDate(businessDate.Year, month, DateTime.DaysInMonth(businessDate.Year, month)), true, null, $"خلال شهر {month}/{businessDate.Year}"),
            "Statement.Detailed.ToToday" => new AutoReplyStatementScope(null, businessDate, false, null, $"حتى يوم {businessDate:dd-MM-yyyy}"),
            "Statement.Detailed.SpecificDayMonth" when args.Month is { } month && args.Day is { } day => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, month, day), new BusinessDate(businessDate.Year, month, day), true, null, $"خلال يوم {day:00}-{month:00}-{businessDate.Year}"),
            "Statement.Detailed.CurrencyMonth" when args.Month is { } month && args.CurrencyId is { } currencyId => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, month, 1), new BusinessDate(businessDate.Year, month, DateTime.DaysInMonth(businessDate.Year, month)), true, currencyId, $"خلال شهر {month}/{businessDate.Year}"),
            _ => throw new InvalidOperationException($"Statement scope is not implemented for '{actionCode}'.")
        };
    }
}
