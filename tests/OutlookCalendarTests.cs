using System.Collections.Concurrent;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace Tests;

public sealed class OutlookCalendarTests : IDisposable
{
    const string Type = OutlookCalendarImporter.OutlookCalendarId;
    readonly Host.PluginHost host = TestHost.Start(typeof(OutlookCalendarPlugin).Assembly);
    readonly TimelineRegistry registry;

    public OutlookCalendarTests() => registry = host.Resolve<TimelineRegistry>();

    public void Dispose() => host.Dispose();

    [Fact]
    public void ThePluginRegistersTheTimelineWithItsFactoriesLoaderFetcherAndWizard()
    {
        Assert.IsType<OutlookCalendarTimeline>(registry.Create(Type, "t"));
        Assert.IsType<SingleGroupActivity>(registry.EntityFactories[Type]());
        Assert.True(registry.SourceTypes.ContainsKey(Type));
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void WithoutTheCalendarApplicationEachTimelineIsReportedOnItsOwnWithItsError()
    {
        var timelines = new[] { "Work", "Home" }.Select(name =>
        {
            var timeline = (OutlookCalendarTimeline)registry.Create(Type, name);
            // The tests run without the calendar application, so each load fails.
            timeline.OutlookCalendars = [new OutlookCalendar { Name = name, OutlookCalendarId = null, Color = 0 }];
            return timeline;
        }).ToArray();
        // Reports arrive on other threads, and the blocking collection lets the test wait for
        // each.
        var reports = new BlockingCollection<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();

        // The callback runs once per timeline, each time with only that timeline, a null result
        // and an error.
        registry.DayViewLoaders[Type].BeginLoad(timelines.ToDictionary(t => (Timeline)t, t => (object)null),
            new DateTime(2026, 3, 2), new DateTime(2026, 3, 3), (results, error) => reports.Add((results, error)));

        foreach (var timeline in timelines)
        {
            Assert.True(reports.TryTake(out var report, TimeSpan.FromSeconds(30)));
            Assert.Equal(timeline, Assert.Single(report.Results).Key);
            Assert.Null(report.Results[timeline]);
            Assert.NotNull(report.Error);
        }
        // No third report arrives, so the failures are not also reported together.
        Assert.False(reports.TryTake(out _, TimeSpan.FromMilliseconds(200)));
    }

    static Group Named(string name) => new() { DisplayName = name };

    [Fact]
    public void AnEventsGroupIsItsFirstCategorysElseTheCalendarsDefaultGroup()
    {
        var groups = new OutlookGroups { Named("Red"), Named("Blue") };
        // Before a default group is set, even a known category throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var calendarGroup = Named("Calendar");
        groups.SetDefaultGroup(Named("Earlier calendar"));
        // The later default replaces the earlier one: two categories plus one default make the
        // count of 3.
        groups.SetDefaultGroup(calendarGroup);

        // Categories are comma-separated and trimmed, and only the first counts. Green is unknown,
        // so the default wins even though Red exists.
        Assert.Equal("Blue", groups.GetGroup(" Blue , Red").DisplayName);
        Assert.Same(calendarGroup, groups.GetGroup("Green, Red"));
        Assert.Same(calendarGroup, groups.GetGroup(""));
        Assert.Same(calendarGroup, groups.GetGroup(null));
        Assert.Equal(3, groups.Count);
    }

    [Fact]
    public void OnlyTheTwentySixCalendarColoursMapToAColour()
    {
        // Only indices 0 to 25 map, and anything outside that range throws.
        Assert.Equal(ColorHelper.RgbValuesToColor(220, 64, 59), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(205, 56, 120), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
