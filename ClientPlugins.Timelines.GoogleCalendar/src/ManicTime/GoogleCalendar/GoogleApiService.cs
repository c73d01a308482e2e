using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// Calls of the Calendar v3 API: the calendar list, its colours, and the events of calendars.
    /// </summary>
    public static class GoogleApiService
    {
        /// <summary>
        /// One group a calendar, with its title and colour, holding the calendar's events that
        /// overlap from..to, recurring ones as single events, in local time.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> calendarColors)
        {
            var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items;
            var groups = new List<CalendarEventGroup>();
            foreach (var calendarId in calendarIds)
            {
                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                var events = await request.ExecuteAsync().ConfigureAwait(false);

                var calendar = calendars.First(c => c.Id == calendarId);
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar.Summary,
                    // The calendar's own colour wins over the colour its colour id names.
                    Color = ColorHelper.ToArgb(calendar.BackgroundColor ?? calendarColors[calendar.ColorId].Background),
                    CalendarEvents = events.Items.Select(ToCalendarEvent).ToArray()
                });
            }

            return groups.ToArray();
        }

        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            return service.CalendarList.List().ExecuteAsync();
        }

        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
        }

        private static CalendarEvent ToCalendarEvent(Event calendarEvent)
        {
            return new CalendarEvent
            {
                Id = calendarEvent.Id,
                Summary = calendarEvent.Summary,
                Location = calendarEvent.Location,
                Description = calendarEvent.Description,
                // An all-day event has dates only; they count from local midnight.
                IsAllDay = calendarEvent.Start.Date != null,
                StartTime = ToLocalTime(calendarEvent.Start),
                EndTime = ToLocalTime(calendarEvent.End)
            };
        }

        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            return time.DateTimeDateTimeOffset?.ToLocalTime() ?? new DateTimeOffset(DateTime.Parse(time.Date!, CultureInfo.InvariantCulture));
        }
    }
}
