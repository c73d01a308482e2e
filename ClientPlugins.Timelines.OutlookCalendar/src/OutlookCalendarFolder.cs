/*
 * Holds the name and id of one calendar folder as settable strings.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        string m_name;
        string m_id;

        public string Name { get { return m_name; } set { m_name = value; } }
        public string Id { get { return m_id; } set { m_id = value; } }
    }
}
