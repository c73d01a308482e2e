using System.Net.WebSockets;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;

namespace Tests;

/// <summary>The socket part listens on its fixed port, so one host serves every test here.</summary>
public sealed class SocketHostFixture : IDisposable
{
    public readonly Host.PluginHost Host = TestHost.Start(typeof(SocketDocumentRetreiver).Assembly);

    public void Dispose() => Host.Dispose();
}

public class SocketTests : IClassFixture<SocketHostFixture>
{
    readonly IDocumentRetreiver documents;
    readonly IApplicationStatusProvider status;

    public SocketTests(SocketHostFixture fixture)
    {
        documents = fixture.Host.Resolve<IEnumerable<IDocumentRetreiver>>().Single();
        status = fixture.Host.Resolve<IEnumerable<IApplicationStatusProvider>>().Single();
    }

    /// <summary>A browser's socket: it stays open while the tracker asks, as a browser's does.</summary>
    static ClientWebSocket Browser()
    {
        var client = new ClientWebSocket();
        // The port is the fixed one the socket part listens on.
        client.ConnectAsync(new Uri("ws://localhost:22227/"), CancellationToken.None).Wait();
        // A browser sends once its open event has run; the server opens its side meanwhile.
        Thread.Sleep(100);
        return client;
    }

    static void Send(ClientWebSocket browser, string json) =>
        browser.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>
    /// Messages are handled on the server's thread, so the lookup is polled.
    /// </summary>
    DocumentInfo Lookup(string processName, int? processId) =>
        TestHost.Eventually(() => documents.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId }));

    ApplicationStatus? Status(string processName, int? processId) =>
        status.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, IntPtr.Zero);

    [Fact]
    public void BrowserMessagesAnswerTheLookupByProcessIdOrName()
    {
        using var browser = Browser();
        // A private tab makes the status Private. The group is the URL's host and the type is
        // "address".
        Send(browser, """{"ProcessName":"chrome.exe","ProcessId":4242,"Title":"News","IsPrivate":true,"Url":"https://news.example.org/today"}""");
        // No process id is sent here, so the lookups below match by name, in any case, whatever id
        // is asked for.
        Send(browser, """{"ProcessName":"Firefox.exe","Title":"Docs","IsPrivate":false,"Url":"https://docs.example.org/a"}""");

        var byId = Lookup("chrome.exe", 4242);
        Assert.Equal(("news.example.org", "https://news.example.org/today", "address", "News"),
            (byId.DocumentGroupName, byId.DocumentName, byId.DocumentType, byId.Title));
        Assert.Equal(ApplicationStatus.Private, Status("chrome.exe", 4242));

        Assert.Equal("docs.example.org", Lookup("firefox.exe", 99).DocumentGroupName);
        Assert.Equal(ApplicationStatus.Functional, Status("FIREFOX.EXE", null));

        // Nothing is sent for edge.exe, so there is no polling and both answers are null.
        Assert.Null(documents.GetDocument(new ApplicationInfo { ProcessName = "edge.exe", ProcessId = 5 }));
        Assert.Null(Status("edge.exe", 5));
    }

    [Fact]
    public void FileAndProjectDocumentsTakeTheirGroupsAndSearchWindowsCountAsExplorer()
    {
        using var browser = Browser();
        // A file's group is the last part of its path and a project's is its name, while any other
        // type uses DocumentGroup.
        Send(browser, """{"ProcessId":501,"DocumentType":"file","Document":"file:///home/user/report.pdf","Title":"Report"}""");
        Send(browser, """{"ProcessId":502,"DocumentType":"project","DocumentName":"Website"}""");
        Send(browser, """{"ProcessId":503,"DocumentType":"ticket","DocumentName":"T-1","DocumentGroup":"Tracker"}""");
        // This is queried below as SearchApp.exe, which finds explorer's document.
        Send(browser, """{"ProcessName":"explorer.exe","DocumentType":"folder","Document":"/home/user/photos"}""");

        // The id alone finds these, since no name was sent with them.
        var file = Lookup("app", 501);
        Assert.Equal(("report.pdf", "file:///home/user/report.pdf", "file"), (file.DocumentGroupName, file.DocumentName, file.DocumentType));
        Assert.Equal("Website", Lookup("app", 502).DocumentGroupName);
        Assert.Equal("Tracker", Lookup("app", 503).DocumentGroupName);
        Assert.Equal("photos", Lookup("SearchApp.exe", null).DocumentGroupName);
    }
}
