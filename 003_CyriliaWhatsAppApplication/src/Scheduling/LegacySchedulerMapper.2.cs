/*
 * Converts legacy scheduler settings into the application's schedule types: numeric recurrence
 * IDs, text labels for task and target, and time strings with optional morning or evening markers.
 * Each mapping is a static function that throws on input it does not recognise. The target mapping
 * is the exception for blank input, which it treats as all accounts.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public static class LegacySchedulerMapper
{
    /// <summary>
    /// IDs 1 to 10 map in order: daily, then each weekday starting from Saturday, then month start
    /// and month end. Zero, negative values and anything above 10 throw.
    /// </summary>
    public static ScheduleRecurrenceKind RecurrenceFromLegacyId(int id) => id switch
    {
        1 => ScheduleRecurrenceKind.Daily, 2 => ScheduleRecurrenceKind.Saturday, 3 => ScheduleRecurrenceKind.Sunday,
        4 => ScheduleRecurrenceKind.Monday, 5 => ScheduleRecurrenceKind.Tuesday, 6 => ScheduleRecurrenceKind.Wednesday,
        7 => ScheduleRecurrenceKind.Thursday, 8 => ScheduleRecurrenceKind.Friday, 9 => ScheduleRecurrenceKind.MonthStart,
        10 => ScheduleRecurrenceKind.MonthEnd, _ => throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown Legacy schedule recurrence ID.")
    };

    /// <summary>
    /// Null becomes empty and outer whitespace is trimmed before an exact, case-sensitive match. A
    /// null or blank name therefore throws, unlike the target mapping below.
    /// </summary>
    public static ScheduledTaskKind TaskFromLegacyName(string name) => (name ?? string.Empty).Trim() switch
    {
        "مصادقة رصيد" => ScheduledTaskKind.BalanceConfirmation, "طلب سداد" => ScheduledTaskKind.PaymentRequest,
        "كشف حساب تفصيلي نهاية اليوم" => ScheduledTaskKind.DetailedEndOfDayStatement,
        "ملف بيدي اف بكافة السندات خلال اليوم" => ScheduledTaskKind.DailyDocumentsPdf, "كشف حساب تفصيلي" => ScheduledTaskKind.DetailedStatement,
        "كشف حساب تفصيلي - المتحركة ارصدتهم" => ScheduledTaskKind.DetailedMovedAccounts,
        "كشف حساب اجمالي - المتحركة ارصدتهم" => ScheduledTaskKind.SummaryMovedAccounts,
        "كشف حساب اجمالي" => ScheduledTaskKind.SummaryStatement,
        "أرسال عدد الحوالات الصادرة للوكلاء" => ScheduledTaskKind.OutgoingTransferCountForAgents,
        "أسعار الصرف" => ScheduledTaskKind.ExchangeRates,
        _ => throw new ArgumentException($"Unknown Legacy scheduler task '{name}'.", nameof(name))
    };

    /// <summary>
    /// A null, empty or whitespace-only target defaults to AllAccounts. Any other value must match
    /// one of the labels exactly once trimmed.
    /// </summary>
    public static ScheduledTargetKind TargetFromLegacyName(string? value) => string.IsNullOrWhiteSpace(value) ? ScheduledTargetKind.AllAccounts : value.Trim() switch
    {
        "كافة الحسابات" => ScheduledTargetKind.AllAccounts, "حساب محدد" => ScheduledTargetKind.Account,
        "مجموعة حسابات" => ScheduledTargetKind.AccountCollection, "رقم محدد" => ScheduledTargetKind.PhoneNumber,
        _ => throw new ArgumentException($"Unknown Legacy scheduler target '{value}'.", nameof(value))
    };

    /// <summary>
    /// Detects a period marker first, strips the markers so the invariant-culture parser sees only
    /// the clock text, then converts the 12-hour clock to 24-hour.
    /// </summary>
    public static TimeOfDay ParseLegacyTime(string? value, string? periodType)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Legacy scheduler time is empty.", nameof(value));
        var raw = value.Trim(); var period = (periodType ?? string.Empty).Trim();
        // Latin markers match in any case. The Arabic markers count only with a preceding space.
        // The separate period type must match exactly after trimming.
        var forcePm = raw.EndsWith("PM", StringComparison.OrdinalIgnoreCase) || raw.EndsWith(" م", StringComparison.Ordinal) || period is "مساء" or "م";
        var forceAm = raw.EndsWith("AM", StringComparison.OrdinalIgnoreCase) || raw.EndsWith(" ص", StringComparison.Ordinal) || period is "صباح" or "ص";
        // Markers are removed wherever they occur in the text, not only at the end.
        var text = TextCompat.Replace(raw, "AM", string.Empty, StringComparison.OrdinalIgnoreCase);
        text = TextCompat.Replace(text, "PM", string.Empty, StringComparison.OrdinalIgnoreCase);
        text = TextCompat.Replace(text, " ص", string.Empty, StringComparison.Ordinal);
        text = TextCompat.Replace(text, " م", string.Empty, StringComparison.Ordinal).Trim();
        if (!TimeOfDay.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var time)) throw new FormatException($"Legacy scheduler time '{value}' is invalid.");
        // For example, "02:30 PM" gives hour 2, which becomes 14, and "12:15 AM" gives hour 12,
        // which becomes 0. "12:00 PM" stays 12 because only hours below 12 are shifted.
        var hour = time.Hour; if (forcePm && hour < 12) hour += 12; if (forceAm && hour == 12) hour = 0;
        return new TimeOfDay(hour, time.Minute, time.Second);
    }
}
