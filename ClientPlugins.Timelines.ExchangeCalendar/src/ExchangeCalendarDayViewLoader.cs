/*
 * Loads Exchange calendar activities for the day view on a queued work item and reports them
 * through a callback. BeginLoad returns at once. The queued work walks each requested timeline,
 * sets the shared credentials from it and fetches events from ExchangeCalendarImporter for a
 * window built from the requested local times. It keeps only the events that lie entirely inside
 * that window. The per-timeline arrays are then wrapped in DayViewLoadResult objects with no
 * folders. The callback receives either that dictionary or, on any exception, null results and the
 * error.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _passwordProtector;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE passwordProtector,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _passwordProtector = passwordProtector;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Each timeline starts with a null entry, and the loop overwrites every one of
                    // them, so a loop that completes leaves no null array behind.
                    var activitiesPerTimeline =
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (Activity[])null);

                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // from and to depend only on the requested times and their DST offsets,
                        // not on the timeline, so every timeline is fetched for the same window.
                        var from = fromLocalTime.ToSystemDateTime().FloorToWholeDays(0, fromLocalTime.CalculateDSTOffset());

                        var to = toLocalTime.ToSystemDateTime().CeilingToWholeDays(1,
                            toLocalTime.CalculateDSTOffset());

                        // Loading is repeated for each timeline because the factories must create
                        // entities owned by that timeline, and the shared credentials are the
                        // timeline's own.
                        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                        if (exchangeCalendarTimeline.AccessToken != null)
                        {
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                        }

                        // Unlike in the activity fetcher, the day start shift goes only to the
                        // importer here; the window itself is computed without it.
                        var activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, GroupFactory, ActivityFactory,
                            from, to, _office365CalendarService, _passwordProtector.Decrypt, _globalAppSettings.GetSnapshot().GetDayStartShift());

                        // An event is kept only when it starts at or after from and ends at or
                        // before to. An event that crosses either edge of the window is dropped
                        // rather than clipped.
                        activitiesPerTimeline[timeline] = activities.Where(act => act.StartTime >= from && act.EndTime <= to)
                            .ToArray();

                        Group GroupFactory()
                        {
                            return _timelineEntityFactory.Create<Group>(timeline);
                        }

                        Activity ActivityFactory()
                        {
                            return _timelineEntityFactory.Create<Activity>(timeline);
                        }
                    }

                    // Each entry pairs the timeline's filtered array with an empty folder list and
                    // a null third argument.
                    var result = activitiesPerTimeline
                        .Select(a => a.Key)
                        .ToDictionary(
                            timeline => timeline,
                            timeline => new DayViewLoadResult(
                                activitiesPerTimeline[timeline],
                                Array.Empty<Folder>(),
                                null
                            )
                        );

                    // The callback runs from the queued work item rather than on the caller's thread.
                    onLoadComplete(result, null);
                }
                catch (Exception ex)
                {
                    // A failure while loading reports every timeline with a null result and the error.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
