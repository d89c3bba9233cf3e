/*
 * Date arithmetic for computed columns: whole-unit differences, age, week and quarter bounds,
 * weekday counting and shifting, and fiscal year and quarter. Weeks start on Monday, weekends are
 * Saturday and Sunday, and whole-unit results truncate toward zero.
 */
namespace WebRaporMotoru;

// Vade, iş günü, mali dönem ve yaşa göre hesaplanan sütunlar.
internal static class ReportDateFunctions
{
    internal static readonly string[] Units = ["day", "week", "month", "year", "hour", "minute", "second"];

    internal static bool IsUnit(string name) => Units.Contains(name);

    /// <summary>
    /// Day, week, month and year ignore the time of day, while hour, minute and second use the full
    /// timestamps; any name not matched is treated as seconds.
    /// </summary>
    internal static decimal Difference(DateTime start, DateTime end, string unit) => unit switch
    {
        "day" => (end.Date - start.Date).Days,
        "week" => decimal.Truncate((decimal)(end.Date - start.Date).Days / 7),
        "month" => WholeMonths(start.Date, end.Date),
        "year" => decimal.Truncate((decimal)WholeMonths(start.Date, end.Date) / 12),
        "hour" => decimal.Truncate((decimal)(end - start).TotalHours),
        "minute" => decimal.Truncate((decimal)(end - start).TotalMinutes),
        _ => decimal.Truncate((decimal)(end - start).TotalSeconds)
    };

    /// <summary>
    /// Counts calendar months and removes the last one when the end day has not reached the start
    /// day. Jan 31 to Feb 28 gives 1 - 1 = 0, and Jan 15 to Mar 20 gives 2; negative spans mirror
    /// this.
    /// </summary>
    private static int WholeMonths(DateTime start, DateTime end)
    {
        int months = (end.Year - start.Year) * 12 + end.Month - start.Month;
        if (end >= start && end.Day < start.Day) months--;
        else if (end < start && end.Day > start.Day) months++;
        return months;
    }

    internal static int Age(DateTime birth, DateTime asOf) => asOf.Date >= birth.Date
        ? (int)Difference(birth, asOf, "year")
        : throw new InvalidDataException("AGE tarihi doğum tarihinden önce olamaz.");

    /// <summary>
    /// Steps back to Monday: Sunday is 0, so (0 + 6) % 7 = 6 days back, and Monday steps back 0.
    /// </summary>
    internal static DateTime StartOfWeek(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    internal static DateTime EndOfWeek(DateTime date) => StartOfWeek(date).AddDays(6);
    internal static DateTime StartOfQuarter(DateTime date) => new(date.Year, ((date.Month - 1) / 3 * 3) + 1, 1);
    internal static DateTime EndOfQuarter(DateTime date) => StartOfQuarter(date).AddMonths(3).AddDays(-1);
    internal static bool IsWeekend(DateTime date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// Counts weekdays with both ends included; each full week adds 5 and leftover days are checked
    /// one by one. Monday to the next Monday is 8 days, giving 5 + 1 = 6; swapping the arguments
    /// negates the result.
    /// </summary>
    internal static decimal WorkDays(DateTime first, DateTime second)
    {
        int sign = second.Date < first.Date ? -1 : 1;
        (DateTime start, DateTime end) = sign > 0 ? (first.Date, second.Date) : (second.Date, first.Date);
        int days = end.Subtract(start).Days + 1;
        int count = days / 7 * 5;
        for (int index = 0; index < days % 7; index++)
            if (!IsWeekend(start.AddDays(index))) count++;
        return sign * count;
    }

    /// <summary>
    /// A weekend start moves against the direction of travel first, so Saturday plus one becomes
    /// Friday and then steps to Monday. Each group of five work days jumps seven calendar days, and
    /// the remainder steps day by day over weekends. A count of 0 returns the date unchanged.
    /// </summary>
    internal static DateTime AddWorkDays(DateTime date, int count)
    {
        var current = date.Date;
        if (count > 0) while (IsWeekend(current)) current = current.AddDays(-1);
        else if (count < 0) while (IsWeekend(current)) current = current.AddDays(1);
        current = current.AddDays(count / 5 * 7);
        int remaining = Math.Abs(count % 5);
        while (remaining > 0)
        {
            do current = current.AddDays(Math.Sign(count)); while (IsWeekend(current));
            remaining--;
        }
        return current;
    }

    /// <summary>Mali dönemin (<paramref name="startMonth"/>. ayda başlayan) ismi: dönemin bittiği yıl.</summary>
    internal static int FiscalYear(DateTime date, int startMonth) =>
        startMonth <= 1 || date.Month < startMonth ? date.Year : date.Year + 1;

    /// <summary>
    /// Months since the fiscal start, wrapped to 0 through 11, give the quarter: with startMonth 4,
    /// January is (1 - 4 + 12) % 12 = 9, which is quarter 4.
    /// </summary>
    internal static int FiscalQuarter(DateTime date, int startMonth) =>
        (date.Month - startMonth + 12) % 12 / 3 + 1;
}
