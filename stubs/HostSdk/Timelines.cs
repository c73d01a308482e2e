// Stand-in for the host's timeline SDK: timelines with stored properties, timeline and source types,
// the registries and factories the plug-ins register with, activities, groups, folders, the day
// view's result and the activity list's contract. Plain host behaviour, only the members called.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        readonly Func<string> getTitle;

        public TimelineType(string pluginSpec, string typeName, Func<string> getTitle)
        {
            PluginSpec = pluginSpec;
            TypeName = typeName;
            this.getTitle = getTitle;
        }

        public string PluginSpec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getTitle();
    }

    /// <summary>A timeline: its type, its settings and the properties the host stores for it.</summary>
    public class Timeline
    {
        readonly Func<Timeline, string> getDefaultDisplayName;
        string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string TimelineId { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public object Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        /// <summary>Stored properties; values read from storage stay JSON until a property asks for its type.</summary>
        public ConcurrentDictionary<string, object> Properties { get; } = new();

        protected T GetPropertyValueOrDefault<T>(string name)
        {
            Properties.TryGetValue(name, out var value);
            return value switch { T typed => typed, JsonElement json => json.Deserialize<T>(), _ => default };
        }
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string timelineId);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;

        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public Timeline Timeline { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public Timeline Timeline { get; set; }
        public int GroupId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    /// <summary>A folder of the day view; the calendar timelines have none.</summary>
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    public class SourceType
    {
        readonly Func<string> getDisplayName;

        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            this.getDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }
        public string DisplayName => getDisplayName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    /// <summary>
    /// The host's registries and factories in one: what the plug-ins register, and timelines,
    /// groups and activities made from it.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        int lastGroupId;

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
            TimelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) =>
            EntityFactories[timelineTypeName] = createActivity;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            AddTimelineViewModelFactories[sourceTypeName] = createViewModel;

        public Timeline Create(string timelineTypeName, string timelineId)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.TimelineId = timelineId;
            timeline.SourceTypeName = timelineTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return new Group { Timeline = timeline, GroupId = Interlocked.Increment(ref lastGroupId) } as T;
            var activity = EntityFactories[timeline.TimelineType.TypeName]();
            activity.Timeline = timeline;
            return activity as T;
        }
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Client.Plugins
{
    /// <summary>Lists a timeline's activities for a range of day numbers (see Shared.Time.DayNumber).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Common.DayView
{
    /// <summary>A timeline's answer from its day-view loader: its result, or null and the error.</summary>
    public record DayViewAnswer(DayViewLoadResult Result, Exception Error);
}

namespace Finkit.ManicTime.Client.Plugins.DayViewIntegration
{
    using Finkit.ManicTime.Common.DayView;

    /// <summary>Runs a day-view loader as the host's day view does and gathers each timeline's answer.</summary>
    public static class DayViewLoading
    {
        /// <summary>The answers given within the time allowed; a timeline without one is missing.</summary>
        public static Dictionary<Timeline, DayViewAnswer> Load(IDayViewLoader loader, IReadOnlyCollection<Timeline> timelines, DateTime from, DateTime to, TimeSpan timeout)
        {
            var answers = new ConcurrentDictionary<Timeline, DayViewAnswer>();
            var allAnswered = new ManualResetEventSlim();
            loader.BeginLoad(timelines.ToDictionary(t => t, t => (object)null), from, to, (results, error) =>
            {
                foreach (var (timeline, result) in results)
                    answers[timeline] = new DayViewAnswer(result, error);
                if (answers.Count >= timelines.Count)
                    allAnswered.Set();
            });
            allAnswered.Wait(timeout);
            return new Dictionary<Timeline, DayViewAnswer>(answers);
        }
    }
}
