/*
 * Builds a SQL upper bound for an inclusive business-date end as a half-open "< next midnight"
 * test, except at 9999-12-31.
 */
using System;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.AutoReply;

internal static class BusinessDateSqlBoundary
{
    internal static string Predicate(string column, string marker, BusinessDate inclusiveEnd)
    {
        return inclusiveEnd.Year == 9999 && inclusiveEnd.Month == 12 && inclusiveEnd.Day == 31 ? "CONVERT(date, " + column + ") <= " + marker : column + " < " + marker;
    }

    internal static DateTime Parameter(BusinessDate inclusiveEnd)
    {
        var boundary = inclusiveEnd.ToDateTime(TimeOfDay.MinValue);
        // The date range has no day after 9999-12-31, so that date is kept; any other end day D
        // becomes midnight of D+1.
        return boundary == DateTime.MaxValue.Date ? boundary : boundary.AddDays(1);
    }
}
