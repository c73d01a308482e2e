using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.ExchangeCalendar;

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

public static class CalendarItemService
{
    /// <summary>
    /// The item's start and end in local time, clipped to from..to; null when the item lies
    /// outside. An item time in no named zone is in the mailbox's zone.
    /// </summary>
    public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
    {
        var start = ToLocalTime(item.Start, mailboxTimeZone);
        var end = ToLocalTime(item.End, mailboxTimeZone);
        if (end <= from || start >= to)
        {
            return null;
        }

        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }

    private static DateTime ToLocalTime(CalendarItemTime time, TimeZoneInfo mailboxTimeZone)
    {
        var timeZone = string.IsNullOrEmpty(time.TimeZone) ? mailboxTimeZone : TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone);
        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
    }
}
