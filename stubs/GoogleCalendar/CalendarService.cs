// Stand-in for the Google Calendar v3 library and its server in one: CalendarList.List,
// Events.List (TimeMin, TimeMax, SingleEvents) and Colors.Get, answered from the JSON file that
// the environment variable GOOGLE_CALENDAR_FILE names:
//   { "colors": { "calendar": { "<id>": { "background", "foreground" } } },
//     "calendars": [ { "id", "summary", "description", "backgroundColor", "colorId",
//       "events": [ { "id", "summary", "location", "description",
//                     "start": { "date" or "dateTime" }, "end": { ... } } ] } ] }
// A request whose credential holds no access token is refused, as is an unknown calendar.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        readonly BaseClientService.Initializer initializer;

        public CalendarService(BaseClientService.Initializer initializer)
        {
            this.initializer = initializer;
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }

        internal Store Read()
        {
            if (initializer.HttpClientInitializer is not UserCredential { Token.AccessToken: { Length: > 0 } })
                throw new GoogleApiException("calendar", "Request had invalid authentication credentials.") { HttpStatusCode = HttpStatusCode.Unauthorized };
            return JsonSerializer.Deserialize<Store>(File.ReadAllText(Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_FILE")!),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        }

        internal class Store
        {
            public Colors Colors { get; set; } = new();
            public List<StoredCalendar> Calendars { get; set; } = [];
        }

        internal class StoredCalendar : CalendarListEntry
        {
            public List<Event> Events { get; set; } = [];
        }
    }

    public class CalendarListResource(CalendarService service)
    {
        public ListRequest List() => new(service);

        public class ListRequest(CalendarService service)
        {
            /// <summary>
            /// All calendars come back in one page, while the real list pages its results with a
            /// next page token.
            /// </summary>
            public Task<CalendarList> ExecuteAsync() =>
                Task.FromResult(new CalendarList { Items = service.Read().Calendars.Select(c => new CalendarListEntry
                {
                    Id = c.Id, Summary = c.Summary, Description = c.Description, BackgroundColor = c.BackgroundColor, ColorId = c.ColorId
                }).ToList() });
        }
    }

    public class EventsResource(CalendarService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest(CalendarService service, string calendarId)
        {
            public DateTime? TimeMin { get; set; }
            public DateTime? TimeMax { get; set; }
            /// <summary>
            /// SingleEvents is ignored and events are returned as stored, whereas the real service
            /// expands recurring events into instances when it is true.
            /// </summary>
            public bool? SingleEvents { get; set; }

            /// <summary>The calendar's events that overlap TimeMin..TimeMax.</summary>
            public Task<Events> ExecuteAsync()
            {
                var calendar = service.Read().Calendars.FirstOrDefault(c => c.Id == calendarId)
                    ?? throw new GoogleApiException("calendar", "Not Found") { HttpStatusCode = HttpStatusCode.NotFound };
                return Task.FromResult(new Events
                {
                    Items = calendar.Events.Where(e => (TimeMax == null || Instant(e.Start) < TimeMax) && (TimeMin == null || Instant(e.End) > TimeMin)).ToList()
                });
            }

            static DateTime Instant(EventDateTime time) =>
                time.DateTimeDateTimeOffset?.LocalDateTime ?? DateTime.Parse(time.Date!, CultureInfo.InvariantCulture);
        }
    }

    public class ColorsResource(CalendarService service)
    {
        public GetRequest Get() => new(service);

        public class GetRequest(CalendarService service)
        {
            public Task<Colors> ExecuteAsync() => Task.FromResult(service.Read().Colors);
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }
        public string ColorId { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>A whole day ("yyyy-MM-dd") or a moment.</summary>
    public class EventDateTime
    {
        public string? Date { get; set; }

        [JsonPropertyName("dateTime")]
        public DateTimeOffset? DateTimeDateTimeOffset { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; } = new Dictionary<string, ColorDefinition>();
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }
}
