namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A calendar folder a timeline shows: its name, its id (null for the default calendar) and
    /// the colour (ARGB) of its group.
    /// </summary>
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public string OutlookCalendarId { get; set; }
        public int Color { get; set; }
    }
}
