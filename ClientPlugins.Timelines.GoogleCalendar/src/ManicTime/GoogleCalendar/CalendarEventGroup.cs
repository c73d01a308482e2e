namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// A calendar's events, with the calendar's id, title and colour (ARGB).
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    /// <summary>
    /// One event; its times are local, and an all-day event's run from midnight to midnight.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
