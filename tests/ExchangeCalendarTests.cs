using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.ExchangeCalendar;
using ManicTime.Office365Calendar.Models;

namespace Tests;

public sealed class ExchangeCalendarTests : IDisposable
{
    const string Type = Constants.TimelineTypeName;
    static readonly DateTime Day = new(2026, 3, 2);

    /// <summary>
    /// The events test the edges of 2 March. "Late call" runs past midnight, "Next week" lies
    /// outside the range, and "Holiday" is all day. "Other" is never selected, and "Plain" has an
    /// empty colour.
    /// </summary>
    const string GraphData = """
        { "timeZone": "UTC", "pageSize": 2, "calendars": [
          { "id": "work", "name": "Work", "hexColor": "#3366FF", "isDefaultCalendar": true, "events": [
            { "id": "w1", "subject": "Standup", "location": { "displayName": "Room 4" }, "categories": ["Team", "Daily"],
              "start": { "dateTime": "2026-03-02T09:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-02T09:15:00", "timeZone": "UTC" } },
            { "id": "w2", "subject": "Late call",
              "start": { "dateTime": "2026-03-02T23:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-03T01:00:00", "timeZone": "UTC" } },
            { "id": "w3", "subject": "Next week",
              "start": { "dateTime": "2026-03-10T09:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-10T10:00:00", "timeZone": "UTC" } } ] },
          { "id": "home", "name": "Home", "hexColor": "#00AA00", "isDefaultCalendar": false, "events": [
            { "id": "h1", "subject": "Holiday", "isAllDay": true,
              "start": { "dateTime": "2026-03-02T00:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-03T00:00:00", "timeZone": "UTC" } },
            { "id": "h2", "subject": "Moving day", "isAllDay": true,
              "start": { "dateTime": "2026-03-03T00:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-04T00:00:00", "timeZone": "UTC" } },
            { "id": "h3", "subject": "Dentist",
              "start": { "dateTime": "2026-03-03T15:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-03T16:00:00", "timeZone": "UTC" } } ] },
          { "id": "other", "name": "Other", "hexColor": "#AA0000", "isDefaultCalendar": false, "events": [
            { "id": "o1", "subject": "Not selected",
              "start": { "dateTime": "2026-03-02T10:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-02T11:00:00", "timeZone": "UTC" } } ] },
          { "id": "plain", "name": "Plain", "hexColor": "", "isDefaultCalendar": false, "events": [
            { "id": "p1", "subject": "Lunch",
              "start": { "dateTime": "2026-03-02T12:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-03-02T13:00:00", "timeZone": "UTC" } } ] } ] }
        """;

    readonly GraphServer.GraphServer graph;
    readonly Host.PluginHost host;
    readonly TimelineRegistry registry;

    public ExchangeCalendarTests()
    {
        var graphData = Path.Combine(TestHost.NewFolder(), "graph.json");
        File.WriteAllText(graphData, GraphData);
        graph = GraphServer.GraphServer.Start(graphData);
        host = TestHost.Start(typeof(ExchangeCalendarPlugin).Assembly,
            new Dictionary<string, string> { [DataAccessApi.GraphAddressSetting] = graph.Address });
        registry = host.Resolve<TimelineRegistry>();
    }

    public void Dispose()
    {
        host.Dispose();
        graph.Dispose();
    }

    /// <summary>A timeline whose stored token is still valid, so the day view never signs in.</summary>
    ExchangeCalendarTimeline Office365Timeline(params string[] selectedCalendars)
    {
        var timeline = (ExchangeCalendarTimeline)registry.Create(Type, "o365");
        timeline.AccessToken = "token-1";
        timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
        timeline.SerializedTokenCache = [1, 2, 3];
        if (selectedCalendars.Length > 0)
            timeline.SelectedCalendars = selectedCalendars;
        return timeline;
    }

    /// <summary>
    /// The range ends one tick before the next midnight, so an event starting at the next day's
    /// 00:00 stays out.
    /// </summary>
    Activity[] DayView(ExchangeCalendarTimeline timeline, DateTime day) =>
        TestHost.DayView(registry.DayViewLoaders[Type], timeline, day, day.AddDays(1).AddTicks(-1)).Result.Activities;

    IEnumerable<Activity> List(ExchangeCalendarTimeline timeline, DateTime from, DateTime to) =>
        registry.ActivityFetchers[Type].Enumerate(timeline, DayNumber.FromDate(from), DayNumber.FromDate(to), "", DefaultNodeBehavior.Include);

    /// <summary>
    /// Colours print as 8 hex digits with alpha. For example, #3366FF shows as FF3366FF, and an
    /// empty colour as FFFFFFFF.
    /// </summary>
    static string Describe(Activity a) =>
        $"{a.DisplayName} | {a.Group.DisplayName} {a.Group.Color:X8} | {a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm}{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void ThePluginRegistersTheTimelineWithItsFactoriesLoaderFetcherAndWizard()
    {
        Assert.True(registry.TimelineTypes[Type].AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarTimeline>(registry.Create(Type, "t"));
        Assert.IsType<SingleGroupActivity>(registry.EntityFactories[Type]());
        Assert.Equal("Source.Type.ExchangeCalendarName", registry.SourceTypes[Type].DisplayName);
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    /// <summary>
    /// "Late call" must be cut to end at 03 00:00, and the all-day "Holiday" must be inactive. The
    /// location goes in brackets and the categories in parentheses. "Not selected" must not appear.
    /// </summary>
    [Fact]
    public void TheOffice365DayViewTurnsTheSelectedCalendarsEventsOfTheDayIntoActivities()
    {
        var activities = DayView(Office365Timeline("work", "home", "plain"), Day).Select(Describe);

        Assert.Equal(new[]
        {
            "Standup [Room 4] (Team, Daily) | Work FF3366FF | 02 09:00-02 09:15",
            "Late call | Work FF3366FF | 02 23:00-03 00:00",
            "Holiday | Home FF00AA00 | 02 00:00-03 00:00 inactive",
            "Lunch | Plain FFFFFFFF | 02 12:00-02 13:00"
        }, activities);
    }

    [Fact]
    public void TheListGivesTheActivitiesOfSeveralDaysInAscendingEndTime()
    {
        var activities = List(Office365Timeline("work", "home"), Day, Day.AddDays(2)).Select(a => a.DisplayName);

        Assert.Equal(new[] { "Standup [Room 4] (Team, Daily)", "Late call", "Dentist", "Holiday" }, activities);
    }

    /// <summary>
    /// With nothing selected, only the default calendar "Work" is read. Its events go to "All
    /// events", coloured 0xFFFFFFFF.
    /// </summary>
    [Fact]
    public void WithNoCalendarSelectedTheDefaultCalendarsEventsShareTheAllEventsGroup()
    {
        var activities = DayView(Office365Timeline(), Day);

        Assert.Equal(new[] { "Standup [Room 4] (Team, Daily)", "Late call" }, activities.Select(a => a.DisplayName));
        Assert.All(activities, a => Assert.Equal(("All events", unchecked((int)0xFFFFFFFF)), (a.Group.DisplayName, a.Group.Color)));
    }

    [Fact]
    public void ATimelineWithNeitherCredentialsFailsWithItsError()
    {
        var timeline = (ExchangeCalendarTimeline)registry.Create(Type, "empty");
        const string message = "Timeline is missing credentials for both ExchangeOnPremises and Office365.";

        // ToArray runs the enumeration inside the assertion, so an error raised only while
        // enumerating is still caught.
        var error = Assert.Throws<Exception>(() => List(timeline, Day, Day).ToArray());
        Assert.Equal(message, error.Message);
        // The day-view loader must report the error through its result instead of throwing: a null
        // result and the message.
        var (result, dayViewError) = TestHost.DayView(registry.DayViewLoaders[Type], timeline, Day, Day.AddDays(1).AddTicks(-1));
        Assert.Null(result);
        Assert.Equal(message, dayViewError.Message);
    }

    [Fact]
    public void TheLegacyPathTakesTheStoredUserAndDecryptedPasswordAndReportsTheServicesError()
    {
        var mailbox = Path.Combine(TestHost.NewFolder(), "mailbox.json");
        File.WriteAllText(mailbox, """
            { "userName": "ann@example.org", "password": "secret", "items": [
              { "itemId": { "id": "m1" }, "subject": "Budget", "location": "HQ", "categories": ["Finance"], "start": "2026-03-02T10:00:00Z", "end": "2026-03-02T11:30:00Z" },
              { "itemId": { "id": "m2" }, "subject": "Offsite", "isAllDayEvent": true, "start": "2026-03-02T00:00:00Z", "end": "2026-03-03T00:00:00Z" },
              { "itemId": { "id": "m3" }, "subject": "Far away", "start": "2026-04-02T10:00:00Z", "end": "2026-04-02T11:00:00Z" },
              { "itemId": { "id": "m4" }, "subject": "Day-before review", "start": "2026-03-01T09:00:00Z", "end": "2026-03-01T10:00:00Z" } ] }
            """);
        Environment.SetEnvironmentVariable("EXCHANGE_MAILBOX_FILE", mailbox);
        var timeline = (ExchangeCalendarTimeline)registry.Create(Type, "legacy");
        timeline.Properties[Constants.ExchangeOnPremisesSettingsUsername] = "ann@example.org";
        // The stored user and the password bytes match the mailbox file. Only the two items of 2
        // March should come back: "Far away" falls in April and "Day-before review" on 1 March.
        timeline.Properties[Constants.ExchangeOnPremisesSettingsEncryptedPassword] = Convert.ToBase64String("secret"u8.ToArray());

        Assert.Equal(new[]
        {
            "Offsite | All events FFFFFFFF | 02 00:00-03 00:00 inactive",
            $"Budget [HQ] (Finance) | All events FFFFFFFF | {new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc).ToLocalTime():dd HH:mm}-{new DateTime(2026, 3, 2, 11, 30, 0, DateTimeKind.Utc).ToLocalTime():dd HH:mm}"
        }, DayView(timeline, Day).Select(Describe));

        // With a password that does not match, the service's error code and text must appear in
        // the exception's message.
        timeline.Properties[Constants.ExchangeOnPremisesSettingsEncryptedPassword] = Convert.ToBase64String("wrong"u8.ToArray());
        var error = Assert.Throws<Exception>(() => List(timeline, Day, Day).ToArray());
        Assert.Equal("Failed to get calendar items. Error ErrorAccessDenied (The user name or password is incorrect.).", error.Message);
    }

    [Fact]
    public void GetTimesTurnsItemTimesIntoLocalTimeClippedToTheRange()
    {
        var pacific = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");
        CalendarItem Item(string start, string end, string zone) => new()
        {
            Start = new CalendarItemTime { DateTime = DateTime.Parse(start), TimeZone = zone },
            End = new CalendarItemTime { DateTime = DateTime.Parse(end), TimeZone = zone }
        };
        // Converts a wall-clock time in the given zone to the machine's local time.
        DateTime Local(string time, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(DateTime.Parse(time), zone, TimeZoneInfo.Local);
        var from = Local("2026-03-02T00:00:00", TimeZoneInfo.Utc);
        var to = Local("2026-03-03T00:00:00", TimeZoneInfo.Utc);

        var inPacific = CalendarItemService.GetTimes(Item("2026-03-02T06:00:00", "2026-03-02T07:00:00", "Pacific Standard Time"), TimeZoneInfo.Utc, from, to);
        Assert.Equal(new CalendarItemTimes(Local("2026-03-02T06:00:00", pacific), Local("2026-03-02T07:00:00", pacific)), inPacific);

        // With no zone on the item, the mailbox zone applies. Worked example: 15:00 Pacific on 1
        // March is 23:00 UTC, before from, so the start is clipped to from. 18:00 Pacific is 02:00
        // UTC on 2 March and stays as it is.
        var inMailboxZone = CalendarItemService.GetTimes(Item("2026-03-01T15:00:00", "2026-03-01T18:00:00", null), pacific, from, to);
        Assert.Equal(new CalendarItemTimes(from, Local("2026-03-01T18:00:00", pacific)), inMailboxZone);

        // An item starting exactly at to, or ending exactly at from, lies outside the range and
        // must give null.
        Assert.Null(CalendarItemService.GetTimes(Item("2026-03-03T00:00:00", "2026-03-03T01:00:00", "UTC"), pacific, from, to));
        Assert.Null(CalendarItemService.GetTimes(Item("2026-03-01T22:00:00", "2026-03-02T00:00:00", "UTC"), pacific, from, to));
    }
}
