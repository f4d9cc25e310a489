/*
 * Translates values stored by a legacy scheduler into this application's typed scheduling enums
 * and a TimeOfDay. Recurrence codes come from the integers 1 to 10. Task and target kinds come
 * from fixed Arabic labels, matched after trimming. Times come from text whose AM/PM or Arabic
 * period marker may be inline or in a separate period field. Each method is stateless and
 * independent, and unrecognized input throws instead of falling back, except a blank target.
 */
using System;
using System.Globalization;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling
{
    /// <summary>Converts legacy scheduler lookup values to typed identifiers.</summary>
    public static class LegacySchedulerMapper
    {
        /// <summary>
        /// Code 1 is daily, 2 through 8 run Saturday to Friday in that order, and 9 and 10 are
        /// month start and month end; 0, negatives and anything above 10 throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ScheduleRecurrenceKind RecurrenceFromLegacyId(int id) => id switch
        {
            1 => ScheduleRecurrenceKind.Daily,
            2 => ScheduleRecurrenceKind.Saturday,
            3 => ScheduleRecurrenceKind.Sunday,
            4 => ScheduleRecurrenceKind.Monday,
            5 => ScheduleRecurrenceKind.Tuesday,
            6 => ScheduleRecurrenceKind.Wednesday,
            7 => ScheduleRecurrenceKind.Thursday,
            8 => ScheduleRecurrenceKind.Friday,
            9 => ScheduleRecurrenceKind.MonthStart,
            10 => ScheduleRecurrenceKind.MonthEnd,
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown Legacy schedule recurrence ID.")
        };

        /// <summary>
        /// A null name becomes empty and then throws ArgumentException, as does any label not
        /// matched exactly after trimming; matching is ordinal, so inner spacing and letter forms
        /// must agree character for character.
        /// </summary>
        public static ScheduledTaskKind TaskFromLegacyName(string name) => (name ?? string.Empty).Trim() switch
        {
            "مصادقة رصيد" => ScheduledTaskKind.BalanceConfirmation,
            "طلب سداد" => ScheduledTaskKind.PaymentRequest,
            "كشف حساب تفصيلي نهاية اليوم" => ScheduledTaskKind.DetailedEndOfDayStatement,
            "ملف بيدي اف بكافة السندات خلال اليوم" => ScheduledTaskKind.DailyDocumentsPdf,
            "كشف حساب تفصيلي" => ScheduledTaskKind.DetailedStatement,
            "كشف حساب تفصيلي - المتحركة ارصدتهم" => ScheduledTaskKind.DetailedMovedAccounts,
            "كشف حساب اجمالي - المتحركة ارصدتهم" => ScheduledTaskKind.SummaryMovedAccounts,
            "كشف حساب اجمالي" => ScheduledTaskKind.SummaryStatement,
            "أرسال عدد الحوالات الصادرة للوكلاء" => ScheduledTaskKind.OutgoingTransferCountForAgents,
            "أسعار الصرف" => ScheduledTaskKind.ExchangeRates,
            _ => throw new ArgumentException("Unknown Legacy scheduler task '" + name + "'.", nameof(name))
        };

        /// <summary>
        /// Unlike task names, a null, empty or whitespace target defaults to AllAccounts instead of
        /// throwing.
        /// </summary>
        public static ScheduledTargetKind TargetFromLegacyName(string value) => string.IsNullOrWhiteSpace(value)
            ? ScheduledTargetKind.AllAccounts
            : value.Trim() switch
            {
                "كافة الحسابات" => ScheduledTargetKind.AllAccounts,
                "حساب محدد" => ScheduledTargetKind.Account,
                "مجموعة حسابات" => ScheduledTargetKind.AccountCollection,
                "رقم محدد" => ScheduledTargetKind.PhoneNumber,
                _ => throw new ArgumentException("Unknown Legacy scheduler target '" + value + "'.", nameof(value))
            };

        public static TimeOfDay ParseLegacyTime(string value, string periodType)
        {
            if (string.IsNullOrWhiteSpace(value)) { throw new ArgumentException("Legacy scheduler time is empty.", nameof(value)); }
            string text = value.Trim();
            string period = (periodType ?? string.Empty).Trim();
            // The period is taken from either the time text or periodType. The Arabic suffixes
            // only count with a leading space, while AM and PM match in any case, with or without
            // one.
            bool pm = text.EndsWith("PM", StringComparison.OrdinalIgnoreCase) || text.EndsWith(" م", StringComparison.Ordinal) || period == "مساء" || period == "م";
            bool am = text.EndsWith("AM", StringComparison.OrdinalIgnoreCase) || text.EndsWith(" ص", StringComparison.Ordinal) || period == "صباح" || period == "ص";
            // Markers are removed so that only the clock text reaches TryParse.
            text = TextCompat.Replace(text, "AM", string.Empty, StringComparison.OrdinalIgnoreCase);
            text = TextCompat.Replace(text, "PM", string.Empty, StringComparison.OrdinalIgnoreCase);
            text = TextCompat.Replace(text, " ص", string.Empty, StringComparison.Ordinal);
            text = TextCompat.Replace(text, " م", string.Empty, StringComparison.Ordinal).Trim();
            if (!TimeOfDay.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out TimeOfDay parsed))
            {
                throw new FormatException("Legacy scheduler time '" + value + "' is invalid.");
            }
            // Converts from 12-hour form: "3:30 PM" parses as hour 3 and becomes 15, and "12:05
            // AM" becomes 0. A 24-hour "15:00" marked PM stays 15, because only hours below 12 are
            // shifted.
            int hour = parsed.Hour;
            if (pm && hour < 12) { hour += 12; }
            if (am && hour == 12) { hour = 0; }
            return new TimeOfDay(hour, parsed.Minute, parsed.Second);
        }
    }
}
