namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// One calendar folder in the wizard's list; checked ones are the timeline's calendars.
    /// </summary>
    public class OutlookCalendarModelItem
    {
        public OutlookCalendarFolder OutlookCalendarFolder { get; set; }
        public bool IsChecked { get; set; }
    }
}
