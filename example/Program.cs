// The host's part: starts every plug-in through the host loader, then answers typed commands read
// from standard input, one a line, until the input ends.
//   Example <data folder> [setting=value ...]
//   document <process name> | <window title> [| <process id> [| <product major version>]]
//   timelines
//   timeline <timeline type> | <stored properties (JSON file)>[, <another> ...] | <from date> | <to date>
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins.DayViewIntegration;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Host;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Each extra argument must hold '='. Only the first '=' splits, so "a=b=c" gives key "a" and value
// "b=c". An argument without '=', or a repeated key, throws before the host starts.
var settings = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
using var host = new PluginHost(Path.GetFullPath(args[0]), settings,
    typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
    typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly,
    typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever).Assembly,
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.AutoDeskInventor.InventorRetriever).Assembly,
    typeof(Plugins.Socket.SocketDocumentRetreiver).Assembly,
    typeof(Plugins.Visio.VisioRetriever).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Only the first space separates the command from its fields. The fields are then split on '|'
    // and trimmed.
    var command = line.Split(' ', 2);
    var fields = command.Length > 1 ? command[1].Split('|').Select(f => f.Trim()).ToArray() : [];
    switch (command[0])
    {
        case "document":
            Document(fields);
            break;
        case "timelines":
            Timelines();
            break;
        case "timeline":
            Timeline(fields);
            break;
        // A blank line is skipped rather than reported as unknown.
        case "":
            break;
        default:
            Console.WriteLine($"unknown command: {command[0]}");
            break;
    }
}

void Document(string[] fields)
{
    // The process name is required. A missing name, or a non-numeric id or version, throws outside
    // Answer and ends the program.
    var application = new ApplicationInfo
    {
        ProcessName = fields[0],
        WindowTitle = fields.ElementAtOrDefault(1) ?? "",
        ProcessId = fields.Length > 2 ? int.Parse(fields[2]) : null,
        ProductMajorPart = fields.Length > 3 ? int.Parse(fields[3]) : null
    };
    // Each retriever runs inside Answer, so one that throws is printed as an error and the rest
    // still run.
    foreach (var retriever in host.Resolve<IEnumerable<IDocumentRetreiver>>())
        Answer(retriever, () => retriever.GetDocument(application) is { } d
            ? $"{d.DocumentGroupName} | {d.DocumentName} | {d.DocumentType} | {d.Title}" : "null");
    // The status providers get the same process but no window handle.
    var process = new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId };
    foreach (var provider in host.Resolve<IEnumerable<IApplicationStatusProvider>>())
        Answer(provider, () => provider.GetApplicationStatus(process, IntPtr.Zero)?.ToString() ?? "null");
}

void Timelines()
{
    var registry = host.Resolve<TimelineRegistry>();
    foreach (var type in registry.TimelineTypes.Values)
        Console.WriteLine($"timeline type: {type.TypeName} ({type.GetDefaultDisplayName()}), factory: {registry.TimelineFactories.ContainsKey(type.TypeName)}, entities: {registry.EntityFactories.ContainsKey(type.TypeName)}");
    foreach (var source in registry.SourceTypes.Values)
        Console.WriteLine($"source type: {source.Name} ({source.DisplayName}), day view: {registry.DayViewLoaders.GetValueOrDefault(source.Name)?.GetType().Name}, " +
            $"list: {registry.ActivityFetchers.GetValueOrDefault(source.Name)?.GetType().Name}, wizard: {registry.AddTimelineViewModelFactories.ContainsKey(source.Name)}");
}

void Timeline(string[] fields)
{
    var registry = host.Resolve<TimelineRegistry>();
    var timelines = fields[1].Split(',').Select(file => LoadTimeline(registry, fields[0], file.Trim())).ToArray();
    var from = DateTime.Parse(fields[2]);
    var to = DateTime.Parse(fields[3]);

    // The end date is inclusive: a "to" of day D is widened to the last tick of D.
    var reported = DayViewLoading.Load(registry.DayViewLoaders[fields[0]], timelines, from, to.AddDays(1).AddTicks(-1), TimeSpan.FromSeconds(10));

    foreach (var timeline in timelines)
    {
        // A timeline that is missing from the loader's result is printed as "no answer" rather
        // than skipped.
        if (!reported.TryGetValue(timeline, out var dayView))
            Console.WriteLine($"{timeline.TimelineId} day view: no answer");
        else if (dayView.Result != null)
            Print($"{timeline.TimelineId} day view", dayView.Result.Activities);
        else
            Console.WriteLine($"{timeline.TimelineId} day view: error: {dayView.Error?.Message}");

        // Failures in the list are caught and printed per timeline, unlike errors from the day
        // view load above, which end the program.
        Answer($"{timeline.TimelineId} list", () =>
        {
            Print($"{timeline.TimelineId} list", registry.ActivityFetchers[fields[0]].Enumerate(timeline, DayNumber.FromDate(from), DayNumber.FromDate(to), "", DefaultNodeBehavior.Include).ToArray());
            return "end";
        });
    }
}

static Timeline LoadTimeline(TimelineRegistry registry, string type, string propertiesFile)
{
    var timeline = registry.Create(type, Path.GetFileNameWithoutExtension(propertiesFile));
    foreach (var (name, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(propertiesFile))!)
        timeline.Properties[name] = value.ValueKind == JsonValueKind.String ? value.GetString()! : value;
    return timeline;
}

static void Print(string view, IEnumerable<Activity> activities)
{
    // When Group is null, its name and colour print empty.
    foreach (var a in activities)
        Console.WriteLine($"{view}: {a.DisplayName} | {a.Group?.DisplayName} #{a.Group?.Color:X8} | {a.StartTime:yyyy-MM-dd HH:mm} | {a.EndTime:yyyy-MM-dd HH:mm} | {(a.IsActive ? "active" : "inactive")}");
}

static void Answer(object part, Func<string> answer)
{
    string text;
    try
    {
        text = answer();
    }
    catch (Exception ex)
    {
        text = $"error: {ex.GetType().Name}: {ex.Message}";
    }
    // A string part is printed as it is; any other part is printed by its type name.
    Console.WriteLine($"{(part as string ?? part.GetType().Name)}: {text}");
}
