using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins.DayViewIntegration;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace Tests;

public sealed class GoogleCalendarTests : IDisposable
{
    const string Type = GoogleCalendarPlugin.TimelineTypeName;
    static readonly DateTime Day = new(2026, 3, 2);

    /// <summary>
    /// Work has its own backgroundColor; Family has only colorId 5, which the colors table turns
    /// into FF9900. g3 falls outside every range asked for.
    /// </summary>
    const string CalendarData = """
        { "colors": { "calendar": { "5": { "background": "#FF9900", "foreground": "#1D1D1D" } } },
          "calendars": [
            { "id": "work", "summary": "Work", "backgroundColor": "#3366FF", "colorId": "1", "events": [
              { "id": "g1", "summary": "Planning", "location": "Room 7", "description": "Quarter plan",
                "start": { "dateTime": "2026-03-02T09:00:00+00:00" }, "end": { "dateTime": "2026-03-02T10:30:00+00:00" } },
              { "id": "g2", "summary": "Overnight deploy",
                "start": { "dateTime": "2026-03-02T22:00:00+00:00" }, "end": { "dateTime": "2026-03-03T02:00:00+00:00" } },
              { "id": "g3", "summary": "Later", "start": { "dateTime": "2026-03-20T09:00:00+00:00" }, "end": { "dateTime": "2026-03-20T10:00:00+00:00" } } ] },
            { "id": "family", "summary": "Family", "colorId": "5", "events": [
              { "id": "f1", "summary": "Trip", "start": { "date": "2026-03-01" }, "end": { "date": "2026-03-04" } },
              { "id": "f2", "summary": "Visit", "start": { "date": "2026-03-03" }, "end": { "date": "2026-03-04" } },
              { "id": "f3", "summary": "School", "start": { "dateTime": "2026-03-03T08:00:00+00:00" }, "end": { "dateTime": "2026-03-03T08:30:00+00:00" } } ] } ] }
        """;

    readonly Host.PluginHost host;
    readonly TimelineRegistry registry;

    public GoogleCalendarTests()
    {
        var calendarFile = Path.Combine(TestHost.NewFolder(), "google.json");
        File.WriteAllText(calendarFile, CalendarData);
        // The variable is process-wide and one test repoints it, so every constructor sets it
        // afresh.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_FILE", calendarFile);

        // The sign-in's token for the timeline key, unexpired, as a past sign-in stored it.
        var dataDir = TestHost.NewFolder();
        var contentDir = Path.Combine(dataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar");
        Directory.CreateDirectory(contentDir);
        // The file name ends in the key that Timeline() sets as TimelineKey, and the two must
        // match. Issued now with expires_in 3600 keeps the token valid for an hour.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key-1"), JsonSerializer.Serialize(new
        {
            access_token = "access-1", token_type = "Bearer", expires_in = 3600, refresh_token = "refresh-1",
            Issued = DateTime.Now, IssuedUtc = DateTime.UtcNow
        }));

        host = TestHost.Start(typeof(GoogleCalendarPlugin).Assembly, dataDir: dataDir);
        registry = host.Resolve<TimelineRegistry>();
    }

    public void Dispose() => host.Dispose();

    GoogleCalendarTimeline Timeline(params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)registry.Create(Type, string.Join("+", calendars));
        timeline.TimelineKey = "key-1";
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    /// <summary>
    /// Colour prints as eight hex digits with alpha first, so #3366FF shows as FF3366FF.
    /// </summary>
    static string Describe(Activity a) =>
        $"{a.DisplayName} | {a.Group.DisplayName} {a.Group.Color:X8} | {a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm}{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void ThePluginRegistersTheTimelineWithItsFactoriesLoaderFetcherAndWizard()
    {
        Assert.IsType<GoogleCalendarTimeline>(registry.Create(Type, "t"));
        Assert.True(registry.TimelineTypes[Type].AllowMultipleInstances);
        Assert.IsType<SingleGroupActivity>(registry.EntityFactories[Type]());
        Assert.True(registry.SourceTypes.ContainsKey(Type));
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void TheWizardPageRaisesItsConnectionStatusAndReportsAnEditedTimelinesFailedCalendarList()
    {
        var page = (AddGoogleCalendarTimelineViewModel)registry.AddTimelineViewModelFactories[Type]();
        var changed = new List<string>();
        page.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        page.ConnectionStatusVisible = true;
        Assert.Contains(nameof(page.ConnectionStatusVisible), changed);

        var missing = Path.Combine(TestHost.NewFolder(), "missing.json");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_FILE", missing);
        page.State = new TimelineEditorWizardState { EditedTimeline = Timeline("work") };
        page.OnViewLoaded(false);
        // The load runs on another thread, so the error is polled for. Its message names the file
        // that could not be read.
        Assert.Contains(missing, TestHost.Eventually(() => page.Error)?.Message);
    }

    [Fact]
    public void TheDayViewGivesEachCalendarItsGroupAndItsEventsOfTheDay()
    {
        // Ending one tick before midnight keeps the range to one day. The overnight event is cut
        // there and shows as 23:59, and Trip is cut to the day.
        var (result, error) = TestHost.DayView(registry.DayViewLoaders[Type], Timeline("work", "family"), Day, Day.AddDays(1).AddTicks(-1));

        Assert.Null(error);
        Assert.Equal(new[]
        {
            "Planning - Room 7 | Work FF3366FF | 02 09:00-02 10:30",
            "Overnight deploy | Work FF3366FF | 02 22:00-02 23:59",
            "Trip | Family FFFF9900 | 02 00:00-02 23:59 inactive"
        }, result.Activities.Select(Describe));
    }

    [Fact]
    public void TheListGivesTheNewestDayFirstAndTheLatestEndFirstWithinADay()
    {
        // Both end days are included, and events are split at each midnight, so the overnight
        // deploy and Trip appear once per day. Trip's piece on 1 March is left out.
        var activities = registry.ActivityFetchers[Type].Enumerate(Timeline("work", "family"), DayNumber.FromDate(Day), DayNumber.FromDate(Day.AddDays(1)), "", DefaultNodeBehavior.Include);

        Assert.Equal(new[]
        {
            "Trip | Family FFFF9900 | 03 00:00-04 00:00 inactive",
            "Visit | Family FFFF9900 | 03 00:00-04 00:00 inactive",
            "School | Family FFFF9900 | 03 08:00-03 08:30",
            "Overnight deploy | Work FF3366FF | 03 00:00-03 02:00",
            "Overnight deploy | Work FF3366FF | 02 22:00-03 00:00",
            "Trip | Family FFFF9900 | 02 00:00-03 00:00 inactive",
            "Planning - Room 7 | Work FF3366FF | 02 09:00-02 10:30"
        }, activities.Select(Describe));
    }

    [Fact]
    public void ATimelineThatFailsIsReportedWithItsErrorWhileTheOthersReportTheirActivities()
    {
        var good = Timeline("work");
        var broken = Timeline("removed-calendar");
        // The failing timeline comes first, so the good one must still answer on its own.
        // removed-calendar is not in the data file.
        var answers = DayViewLoading.Load(registry.DayViewLoaders[Type], [broken, good], Day, Day.AddDays(1).AddTicks(-1), TimeSpan.FromSeconds(30));

        Assert.Null(answers[broken].Result);
        Assert.Contains("Not Found", answers[broken].Error.GetBaseException().Message);
        Assert.Null(answers[good].Error);
        Assert.Equal(new[] { "Planning - Room 7", "Overnight deploy" }, answers[good].Result.Activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void AnAllDayEventCountsOnlyWhenItCoversTheRangesDaysAndTimedEventsAreClipped()
    {
        // The range runs from 09:30 on 2 March to 4 March. Trip covers both days and is kept,
        // clipped at the start, while Visit covers only 3 March and is dropped. Calendars come in
        // the order given, so Family leads.
        var (result, _) = TestHost.DayView(registry.DayViewLoaders[Type], Timeline("family", "work"), Day.AddHours(9.5), Day.AddDays(2));

        Assert.Equal(new[]
        {
            "Trip | Family FFFF9900 | 02 09:30-04 00:00 inactive",
            "School | Family FFFF9900 | 03 08:00-03 08:30",
            "Planning - Room 7 | Work FF3366FF | 02 09:30-02 10:30",
            "Overnight deploy | Work FF3366FF | 02 22:00-03 02:00"
        }, result.Activities.Select(Describe));
    }
}
