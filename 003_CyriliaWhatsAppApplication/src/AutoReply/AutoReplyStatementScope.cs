/*
 * Maps an auto-reply statement action code to the date range, opening-balance flag, optional
 * currency and Arabic caption of an account statement. The current business date anchors every
 * range. Codes that need caller arguments (period bounds, month, day, currency) only match when
 * those arguments are present. Otherwise they fall through to the throwing default, just like
 * unknown codes.
 */
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

/// <summary>
/// Start is null only for an open-ended "up to date" statement. CurrencyId is set only by the
/// currency-month code.
/// </summary>
public sealed record AutoReplyStatementScope(
    BusinessDate? Start,
    BusinessDate End,
    bool IncludeOpeningBalance,
    long? CurrencyId,
    string? Caption);

public static class AutoReplyStatementScopeResolver
{
    /// <summary>
    /// Resolves purely from its inputs with no shared state, so repeated calls with the same
    /// arguments give equal records.
    /// </summary>
    public static AutoReplyStatementScope Resolve(string actionCode, AutoReplyBusinessArguments args, BusinessDate businessDate)
    {
        // Week starts seven days back and includes both ends, so for 10-03 it spans 03-03 to
        // 10-03. Month runs from day 1 to the business date. SpecificMonth and CurrencyMonth use
        // the business date's year and DateTime.DaysInMonth for the last day, e.g. month 2 in 2024
        // ends on the 29th. ToToday alone has no start and skips the opening balance.
        return actionCode switch
        {
            "Statement.Detailed.Today" => new AutoReplyStatementScope(businessDate, businessDate, true, null, $"خلال يوم {businessDate:dd-MM-yyyy}"),
            "Statement.Detailed.Week" => new AutoReplyStatementScope(businessDate.AddDays(-7), businessDate, true, null, $"خلال الفترة من {businessDate.AddDays(-7):dd-MM-yyyy} الى {businessDate:dd-MM-yyyy}"),
            "Statement.Detailed.Month" => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, businessDate.Month, 1), businessDate, true, null, $"خلال شهر {businessDate.Month}/{businessDate.Year}"),
            "Statement.Detailed.Period" when args.PeriodStart is { } periodStart && args.PeriodEnd is { } periodEnd => new AutoReplyStatementScope(periodStart, periodEnd, true, null, $"خلال الفترة من {periodStart:dd-MM-yyyy} الى {periodEnd:dd-MM-yyyy}"),
            "Statement.Detailed.SpecificMonth" when args.Month is { } specificMonth => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, specificMonth, 1), new BusinessDate(businessDate.Year, specificMonth, DateTime.DaysInMonth(businessDate.Year, specificMonth)), true, null, $"خلال شهر {specificMonth}/{businessDate.Year}"),
            "Statement.Detailed.ToToday" => new AutoReplyStatementScope(null, businessDate, false, null, $"حتى يوم {businessDate:dd-MM-yyyy}"),
            "Statement.Detailed.SpecificDayMonth" when args.Month is { } specificDayMonth && args.Day is { } specificDay => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, specificDayMonth, specificDay), new BusinessDate(businessDate.Year, specificDayMonth, specificDay), true, null, $"خلال يوم {specificDay:00}-{specificDayMonth:00}-{businessDate.Year}"),
            "Statement.Detailed.CurrencyMonth" when args.Month is { } currencyMonth && args.CurrencyId is { } currencyId => new AutoReplyStatementScope(new BusinessDate(businessDate.Year, currencyMonth, 1), new BusinessDate(businessDate.Year, currencyMonth, DateTime.DaysInMonth(businessDate.Year, currencyMonth)), true, currencyId, $"خلال شهر {currencyMonth}/{businessDate.Year}"),
            _ => throw new InvalidOperationException($"Statement scope is not implemented for '{actionCode}'."),
        };
    }
}
