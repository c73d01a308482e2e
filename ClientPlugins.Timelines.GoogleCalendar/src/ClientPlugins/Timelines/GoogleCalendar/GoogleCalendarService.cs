/*
 * Wraps Google Calendar API access for a timeline. Each public call authorizes with OAuth against
 * a file-backed token store keyed by the timeline key, builds a new CalendarService and hands the
 * request to GoogleApiService. Calendar colors are fetched lazily before the first events request
 * and kept in CalendarColors for later calls. Calendar list entries become selectable items whose
 * background brush is converted from the calendar's color string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util.Store;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// Created with the full-path flag set, so tokens are stored directly under keyPath, one
        /// entry per timeline key.
        /// </summary>
        private readonly FileDataStore _cachedCredentialDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;

        private IDictionary<string, ColorDefinition> _calendarColors;
        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get { return _calendarColors; }
            set { _calendarColors = value; }
        }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "<CLIENT_SECRET>";
            _clientId = "<CLIENT_ID>";
            _cachedCredentialDataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// The timeline key is the OAuth user id, so a stored token for that key is reused and only
        /// a new key triggers a consent prompt. Only the read-only calendar scope is requested.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                string[] scopes = { CalendarService.Scope.CalendarReadonly };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey,
                    cancellationToken, _cachedCredentialDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception(Properties.Resources.GoogleCalendarAuthorizationFailed);
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are loaded only while the property is null, so a value assigned from outside
            // suppresses the fetch.
            if (CalendarColors == null)
            {
                await EnsureColorsListRetrieved(timelineKey);
            }

            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return (await GoogleApiService.GetCalendarListAsync(service))
                .Items.Select(ToCalendarListItem).ToArray();
        }

        private async Task EnsureColorsListRetrieved(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        private async Task<CalendarService> GetCalendarService(string timelineKey)
        {
            // A default CancellationToken can never be cancelled, so authorization started here
            // cannot be aborted.
            var credentials = await GetCredentialsAsync(timelineKey, new CancellationToken());
            return new CalendarService(new Google.Apis.Services.BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = "ManicTime Google Calendar Sync Plugin"
            });
        }

        /// <summary>
        /// System.Drawing unpacks the packed int into bytes, e.g. 0xFF336699 gives A=255, R=0x33,
        /// G=0x66, B=0x99, which are copied into a WPF color.
        /// </summary>
        private Color GetWindowsMediaColor(int color)
        {
            var systemDrawingColor = System.Drawing.Color.FromArgb(color);
            return Color.FromArgb(systemDrawingColor.A, systemDrawingColor.R, systemDrawingColor.G, systemDrawingColor.B);
        }

        private GoogleCalendarListItem ToCalendarListItem(CalendarListEntry calendar)
        {
            // Items start unchecked, so the caller decides which calendars are selected.
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = calendar.Summary,
                Id = calendar.Id,
                Description = calendar.Description,
                BackgroundColor = new SolidColorBrush(GetWindowsMediaColor(ColorHelper.ToArgb(calendar.BackgroundColor)))
            };
        }
    }
}
