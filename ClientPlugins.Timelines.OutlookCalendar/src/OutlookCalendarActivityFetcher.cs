/*
 * Lists calendar events as activities for a range of day numbers, newest day first. For each day
 * from endDate down to startDate, it turns the day into start and end times using the global
 * day-start shift. It asks OutlookCalendarImporter for that day's events and yields them by
 * descending end time. Groups and activities are made by the entity factory for this timeline.
 * Results are produced lazily, so the importer runs only as the caller pulls items.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        readonly ITimelineEntityFactory m_timelineEntityFactory;
        readonly GlobalAppSettings m_globalAppSettings;
        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            m_timelineEntityFactory = timelineEntityFactory;
            m_globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, so every day in this enumeration uses the same snapshot.
            var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();
            // For example, startDate 5 and endDate 7 gives days 7, 6, 5; if startDate exceeds
            // endDate, nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                // The timeline must be an OutlookCalendarTimeline; any other type throws
                // InvalidCastException when the first item is requested.
                OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => m_timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => m_timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift), dayStartShift);
                // Sorting each day, combined with the backward day loop, gives newest-first order
                // across the whole range.
                foreach (var outlookCalendarEvent in events.OrderByDescending(a => a.EndTime))
                {
                    yield return outlookCalendarEvent;
                }
            }
        }
    }
}
