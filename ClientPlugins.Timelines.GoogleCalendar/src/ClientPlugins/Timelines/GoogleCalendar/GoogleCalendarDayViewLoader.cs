/*
 * Loads Google Calendar events for the day view on a queued work item and reports each timeline
 * separately through onLoadComplete. For each timeline the importer returns activities between
 * fromLocalTime and toLocalTime, and they are wrapped in a DayViewLoadResult with no folders. A
 * failure for one timeline is reported with a null result and its exception, and loading moves on
 * to the next timeline. The timestamp values in the dictionary are not read.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, Object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns before any loading happens, and onLoadComplete is called later
            // from the queued work item, so callers must expect the callback off their own thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A one-entry dictionary per timeline lets the view receive each
                            // timeline's result as soon as it is ready. A non-Google timeline
                            // fails the cast and lands in the catch below.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a =>
                                    new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,

                                        () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            // An exception thrown by onLoadComplete itself is also caught here, so
                            // the callback can be called a second time for the same timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only if the per-timeline handling throws; every timeline, including
                    // any already reported, is reported again with a null result.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
