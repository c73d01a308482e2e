// Stand-in for Microsoft Graph: a small HTTP server on 127.0.0.1 for the calls the Exchange part
// makes (calendars, a calendar's view of a range, the mailbox time zone), answered from a JSON file:
//   { "timeZone": "...", "calendars": [ { "id", "name", "hexColor", "isDefaultCalendar",
//     "events": [ { "id", "subject", "location": { "displayName" }, "categories", "isAllDay",
//                   "start": { "dateTime", "timeZone" }, "end": { ... } } ] } ] }
// Lists come in pages of "pageSize" values (10 when the file gives none), each linking the next
// by "@odata.nextLink". A request without a bearer token is refused.
//   GraphServer <data file> [port]   prints the address to set as Plugin.ExchangeCalendar.GraphAddress
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace GraphServer;

public sealed class GraphServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly string dataFile;

    GraphServer(string dataFile, int port)
    {
        this.dataFile = dataFile;
        Address = $"http://127.0.0.1:{port}/v1.0/";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(Serve);
    }

    public string Address { get; }

    /// <summary>Starts the server on the port, or on a free one when the port is 0.</summary>
    public static GraphServer Start(string dataFile, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new GraphServer(dataFile, port);
    }

    public static void Main(string[] args)
    {
        using var server = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine(server.Address);
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            var (status, body) = Answer(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    (int, JsonNode) Answer(HttpListenerRequest request)
    {
        if (request.Headers["Authorization"] is not { } authorization || !authorization.StartsWith("Bearer ") || authorization.Length == 7)
            return (401, Error("InvalidAuthenticationToken", "Access token is empty."));

        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        var calendars = data["calendars"]!.AsArray();
        var pageSize = (int?)data["pageSize"] ?? 10;
        var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        switch (path)
        {
            case ["v1.0", "me", "calendars"]:
                return (200, Page(request, pageSize, calendars.Select(c => Without(c!, "events"))));
            case ["v1.0", "me", "calendars", var id, "calendarView"]:
                if (calendars.FirstOrDefault(c => (string)c!["id"]! == id) is not { } calendar)
                    return (404, Error("ErrorItemNotFound", "The specified object was not found in the store."));
                var from = DateTime.Parse(request.QueryString["startDateTime"]!, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                var to = DateTime.Parse(request.QueryString["endDateTime"]!, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                return (200, Page(request, pageSize, calendar["events"]!.AsArray().Where(e => Utc(e!["start"]!) < to && Utc(e!["end"]!) > from).Select(e => e!.DeepClone())));
            case ["v1.0", "me", "mailboxSettings", "timeZone"]:
                return (200, new JsonObject { ["value"] = (string)data["timeZone"]! });
            default:
                return (404, Error("ResourceNotFound", "Resource not found."));
        }
    }

    static DateTime Utc(JsonNode time) => TimeZoneInfo.ConvertTimeToUtc(
        DateTime.Parse((string)time["dateTime"]!), TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"]! ));

    static JsonObject Page(HttpListenerRequest request, int pageSize, IEnumerable<JsonNode> values)
    {
        var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
        var skip = int.Parse(query["$skip"] ?? "0");
        var all = values.ToArray();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(pageSize).ToArray()) };
        if (skip + pageSize < all.Length)
        {
            query["$skip"] = (skip + pageSize).ToString();
            page["@odata.nextLink"] = new UriBuilder(request.Url) { Query = query.ToString() }.Uri.ToString();
        }
        return page;
    }

    static JsonNode Without(JsonNode node, string property)
    {
        var copy = node.DeepClone().AsObject();
        copy.Remove(property);
        return copy;
    }

    static JsonObject Error(string code, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    public void Dispose() => listener.Close();
}
