using FiscalApp.Models.TransModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

/// <summary>
/// The dates a memorized transaction falls due on. Occurrences run from the first date every
/// IntervalCount weeks (on DayOfWeek) or months (on DayOfMonth, the month's last day when it is
/// shorter; six months a step for semi-annual, twelve for annual), until EndDate or MaxOccurrences.
/// </summary>
public static class MemorizedSchedule
{
    /// <summary>The first occurrence on or after the date, or null when the schedule has run out.</summary>
    public static DateTime? FirstOnOrAfter(MemorizedTransaction m, DateTime from) => Next(m, from.Date, m.OccurrencesDone);

    /// <summary>The occurrence after the one due on the date, counting that one as done.</summary>
    public static DateTime? NextAfter(MemorizedTransaction m, DateTime dueDate) => Next(m, dueDate.Date.AddDays(1), m.OccurrencesDone + 1);

    /// <summary>How many occurrences are due by the date, from the next due one on, at most max.</summary>
    public static int CountDue(MemorizedTransaction m, DateTime asOf, int max)
    {
        int count = 0;
        DateTime? due = m.NextDueDate?.Date;
        while (due != null && due.Value <= asOf.Date && count < max)
        {
            count++;
            due = Next(m, due.Value.AddDays(1), m.OccurrencesDone + count);
        }
        return count;
    }

    private static DateTime? Next(MemorizedTransaction m, DateTime from, int done)
    {
        if (m.Frequency == null || m.StartDate == null) return null;
        if (m.MaxOccurrences != null && done >= m.MaxOccurrences.Value) return null;

        var start = m.StartDate.Value.Date;
        if (from < start) from = start;
        int every = Math.Max(m.IntervalCount, 1);

        DateTime date;
        if (m.Frequency == MemorizedFrequency.Weekly)
        {
            var first = start.AddDays(((m.DayOfWeek ?? (int)start.DayOfWeek) - (int)start.DayOfWeek + 7) % 7);
            int step = 7 * every;
            int k = from <= first ? 0 : ((from - first).Days + step - 1) / step;
            date = first.AddDays(k * step);
        }
        else
        {
            int months = every * (m.Frequency == MemorizedFrequency.SemiAnnually ? 6 : m.Frequency == MemorizedFrequency.Annually ? 12 : 1);
            int day = m.DayOfMonth ?? start.Day;
            var firstMonth = new DateTime(start.Year, start.Month, 1);
            int k = Math.Max(0, ((from.Year - start.Year) * 12 + from.Month - start.Month) / months - 1);
            date = OnDay(firstMonth.AddMonths(k * months), day);
            while (date < from)
                date = OnDay(firstMonth.AddMonths(++k * months), day);
        }

        if (m.EndDate != null && date > m.EndDate.Value.Date) return null;
        return date;
    }

    private static DateTime OnDay(DateTime month, int day) =>
        month.AddDays(Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
}
