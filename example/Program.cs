// The host's part: starts every plug-in through the host loader, then answers typed commands read
// from standard input, one a line, until the input ends.
//   Example <data folder> [setting=value ...]
//   document <process name> | <window title> [| <process id> [| <product major version>]]
using Host;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var settings = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
using var host = new PluginHost(Path.GetFullPath(args[0]), settings,
    typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly,
    typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever).Assembly,
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.AutoDeskInventor.InventorRetriever).Assembly,
    typeof(Plugins.Socket.SocketDocumentRetreiver).Assembly,
    typeof(Plugins.Visio.VisioRetriever).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    var command = line.Split(' ', 2);
    var fields = command.Length > 1 ? command[1].Split('|').Select(f => f.Trim()).ToArray() : [];
    switch (command[0])
    {
        case "document":
            Document(fields);
            break;
        case "":
            break;
        default:
            Console.WriteLine($"unknown command: {command[0]}");
            break;
    }
}

void Document(string[] fields)
{
    var application = new ApplicationInfo
    {
        ProcessName = fields[0],
        WindowTitle = fields.ElementAtOrDefault(1) ?? "",
        ProcessId = fields.Length > 2 ? int.Parse(fields[2]) : null,
        ProductMajorPart = fields.Length > 3 ? int.Parse(fields[3]) : null
    };
    foreach (var retriever in host.Resolve<IEnumerable<IDocumentRetreiver>>())
        Answer(retriever, () => retriever.GetDocument(application) is { } d
            ? $"{d.DocumentGroupName} | {d.DocumentName} | {d.DocumentType} | {d.Title}" : "null");
    var process = new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId };
    foreach (var provider in host.Resolve<IEnumerable<IApplicationStatusProvider>>())
        Answer(provider, () => provider.GetApplicationStatus(process, IntPtr.Zero)?.ToString() ?? "null");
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
    Console.WriteLine($"{part.GetType().Name}: {text}");
}
