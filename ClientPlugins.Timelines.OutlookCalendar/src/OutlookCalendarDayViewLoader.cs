/*
 * Loads calendar events for the day view on a worker thread and reports them through a callback.
 * Each timeline key is fetched on its own over the same local time window. onLoadComplete is
 * called once per timeline with a one-entry dictionary, so it can run several times and off the
 * calling thread. The timestamp values in the dictionary are not read. A failure for one timeline
 * is logged and reported with a null result and the exception, and the loop moves on to the next
 * timeline.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins.DayViewIntegration;
using Finkit.ManicTime.Common.DayView;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        readonly ITimelineEntityFactory m_timelineEntityFactory;
        readonly GlobalAppSettings m_globalAppSettings;
        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            m_timelineEntityFactory = timelineEntityFactory;
            m_globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once; all fetching and every callback happen inside the queued
            // work item.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A failed cast lands in the inner catch, so only this timeline gets a
                            // null result.
                            OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // A null exception argument means success; the result holds the
                            // events, an empty folder array and null. The day-start shift is read
                            // from a fresh settings snapshot for each timeline. If the callback
                            // itself throws here, the inner catch calls it again for the same
                            // timeline with null.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(
                                           OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                                               () => m_timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                               () => m_timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                               fromLocalTime,
                                               toLocalTime,
                                               m_globalAppSettings.GetSnapshot().GetDayStartShift()),
                                           new Folder[0],
                                           null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // This reports null for every timeline, including any already reported, so the
                    // callback can see a timeline twice.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
