/*
 * Supplies the activities of a Google Calendar timeline by walking from endDate back to startDate
 * one day at a time. For each day it asks the importer for the events between that day's start and
 * end, shifted by the configured day start. The importer builds each group and activity through
 * the entity factory for this timeline. Activities are yielded with the latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        // These are an instances of various useful classes. DO NOT FORGET TO SET THESE INSIDE CONSTRUCTOR!!!
        private readonly ITimelineEntityFactory timelineEntityFactory;

        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The cast throws for any other timeline type, and because the method is an iterator
            // this happens only when enumeration starts.
            var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;

            //define day start shift
            var shift = this.globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counts down so the latest day comes first: startDate 3 and endDate 5 visit days 5, 4
            // and 3, and a startDate above endDate yields nothing.
            for (var day = endDate; day >= startDate; day--)
            {
                // Sorting by EndTime descending within each day keeps the whole sequence
                // newest-first across the backward walk over days.
                foreach (var activity in googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow, day.AsStartDateTime(shift), day.AsEndDateTime(shift)).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
