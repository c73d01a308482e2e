using System.Reflection;
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Plugins.DayViewIntegration;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Host;

namespace Tests;

/// <summary>Starts parts through the host loader on a fresh data folder, as the example does.</summary>
static class TestHost
{
    /// <summary>The user's application-data folder for every test: a fresh folder of its own.</summary>
    public static readonly string ApplicationData = NewFolder();

    /// <summary>The tests' data has its times in UTC, and the tests run in UTC too.</summary>
    [ModuleInitializer]
    internal static void PointApplicationDataAtTestFolderAndTimeAtUtc()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ApplicationData);
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
    }

    public static PluginHost Start(Assembly part, Dictionary<string, string> settings = null, string dataDir = null) =>
        new(dataDir ?? NewFolder(), settings ?? new Dictionary<string, string>(), part);

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Runs the day view as the host does and takes its answer for the timeline.</summary>
    public static DayViewAnswer DayView(IDayViewLoader loader, Timeline timeline, DateTime from, DateTime to) =>
        Assert.Single(DayViewLoading.Load(loader, [timeline], from, to, TimeSpan.FromSeconds(30))).Value;

    /// <summary>Asks until the answer is not null, for what arrives on another thread.</summary>
    public static T Eventually<T>(Func<T> ask) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (ask() is { } answer)
                return answer;
            Thread.Sleep(50);
        }
        return null;
    }
}
