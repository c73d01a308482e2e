/*
 * Supplies the activities of an Exchange calendar timeline for a range of day numbers by handing
 * the work to ExchangeCalendarImporter. Enumerate copies the timeline's credentials into the
 * shared Office365Credentials when it carries an access token. It then converts the day range to
 * date-times with the configured day start shift and gives the importer two factories that create
 * groups and activities owned by the timeline. Results come back sorted by end time.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _passwordProtector;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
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

        /// <summary>
        /// As an iterator, nothing here runs until the caller starts enumerating, including the
        /// credential update and the remote fetch.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Any timeline that is not an ExchangeCalendarTimeline throws InvalidCastException on
            // first enumeration.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            // The same shift converts both ends of the range and is also passed to the importer,
            // so day boundaries agree between them.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // OrderBy buffers every fetched event before the first one is yielded.
            foreach (var activity in ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, GroupFactory, ActivityFactory,
                    startDate.AsStartDateTime(dayStartShift), endDate.AsEndDateTime(dayStartShift), _office365CalendarService, _passwordProtector.Decrypt, dayStartShift)
                .OrderBy(a => a.EndTime))
            {
                yield return activity;
            }

            // Both local factories capture the timeline, so each group and activity the importer
            // creates belongs to it.
            Group GroupFactory()
            {
                return _timelineEntityFactory.Create<Group>(timeline);
            }

            Activity ActivityFactory()
            {
                return _timelineEntityFactory.Create<Activity>(timeline);
            }
        }
    }
}
