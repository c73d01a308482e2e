using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.BluebeamRevu;

namespace Tests;

public class BluebeamRevuTests
{
    /// <summary>
    /// Writes RevuDocuments.dat under ApplicationData/Bluebeam/Revu/&lt;version&gt;. Each entry
    /// holds its index, a flag, the file name, the directory, the Changed ticks and two trailing
    /// strings. BinaryWriter gives each string a length prefix.
    /// </summary>
    static void WriteRevuDocuments(int version, params (string FileName, string Directory, DateTime Changed)[] entries)
    {
        var folder = Path.Combine(TestHost.ApplicationData, "Bluebeam", "Revu", version.ToString());
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "RevuDocuments.dat");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(1u);
            writer.Write(DateTime.Now.Ticks);
            writer.Write(0u);
            writer.Write(0u);
            writer.Write((uint)entries.Length);
            for (var i = 0; i < entries.Length; i++)
            {
                writer.Write((long)i);
                writer.Write(true);
                writer.Write(entries[i].FileName);
                writer.Write(entries[i].Directory);
                writer.Write(entries[i].Changed.Ticks);
                writer.Write(i);
                writer.Write("serial");
                writer.Write(" case ");
            }
        }
        // Each write must count as a change, however fast the next one comes.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(version + entries.Length));
    }

    /// <summary>
    /// ProductMajorPart carries the version, which picks the Revu/&lt;version&gt; folder. The
    /// process id is the same fixed 7 in every lookup.
    /// </summary>
    static DocumentInfo Lookup(IDocumentRetreiver revu, string title, int? version, string process = "Revu") =>
        revu.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 7, ProductMajorPart = version });

    static IDocumentRetreiver Revu(Host.PluginHost host) => host.Resolve<IEnumerable<IDocumentRetreiver>>().Single();

    /// <summary>
    /// Both title forms must give the same document: one with a trailing " - [Title Block]", the
    /// other with " *" after the name. A name missing from the file gives null, and so does another
    /// process.
    /// </summary>
    [Fact]
    public void DocumentComesFromTheTitleAndTheVersionsDocumentFile()
    {
        WriteRevuDocuments(41, ("Drawing.pdf", "/projects/site", new DateTime(2026, 1, 5)));
        using var host = TestHost.Start(typeof(BluebeamRevuRetriever).Assembly);
        var revu = Revu(host);

        foreach (var title in new[] { "Drawing.pdf - Bluebeam Revu - [Title Block]", "Drawing.pdf * - Bluebeam Revu" })
        {
            var document = Lookup(revu, title, 41);
            Assert.Equal("Drawing.pdf", document.DocumentGroupName);
            Assert.Equal(Path.Combine("/projects/site", "Drawing.pdf"), document.DocumentName);
            Assert.Equal("Bluebeam Revu Document", document.DocumentType);
        }
        Assert.Null(Lookup(revu, "Other.pdf - Bluebeam Revu", 41));
        Assert.Null(Lookup(revu, "Drawing.pdf - Bluebeam Revu", 41, "Notepad"));
    }

    /// <summary>
    /// Version 44 has no file written and null gives no version, so both must give null. A title
    /// without " - Bluebeam Revu" matches nothing, even for version 42.
    /// </summary>
    [Fact]
    public void EachVersionReadsItsOwnFileAndATitleOfAnotherAppMatchesNothing()
    {
        WriteRevuDocuments(42, ("Plan.pdf", "/v42", DateTime.Now));
        WriteRevuDocuments(43, ("Plan.pdf", "/v43", DateTime.Now));
        using var host = TestHost.Start(typeof(BluebeamRevuRetriever).Assembly);
        var revu = Revu(host);

        Assert.Equal(Path.Combine("/v42", "Plan.pdf"), Lookup(revu, "Plan.pdf - Bluebeam Revu", 42).DocumentName);
        Assert.Equal(Path.Combine("/v43", "Plan.pdf"), Lookup(revu, "Plan.pdf - Bluebeam Revu", 43).DocumentName);
        Assert.Null(Lookup(revu, "Plan.pdf - Bluebeam Revu", 44));
        Assert.Null(Lookup(revu, "Plan.pdf - Bluebeam Revu", null));
        Assert.Null(Lookup(revu, "Plan.pdf - Viewer", 42));
    }

    /// <summary>
    /// Both entries share the name Site.pdf, and the one with the later Changed time is expected.
    /// The rewrite must be picked up by the running host without a restart.
    /// </summary>
    [Fact]
    public void TheNewestEntryOfANameWinsAndAChangedFileIsReadAgain()
    {
        WriteRevuDocuments(45, ("Site.pdf", "/old", new DateTime(2025, 1, 1)), ("Site.pdf", "/new", new DateTime(2026, 1, 1)));
        using var host = TestHost.Start(typeof(BluebeamRevuRetriever).Assembly);
        var revu = Revu(host);
        Assert.Equal(Path.Combine("/new", "Site.pdf"), Lookup(revu, "Site.pdf - Bluebeam Revu", 45).DocumentName);

        WriteRevuDocuments(45, ("Site.pdf", "/moved", new DateTime(2026, 2, 1)), ("Extra.pdf", "/x", DateTime.Now), ("Third.pdf", "/y", DateTime.Now));
        Assert.Equal(Path.Combine("/moved", "Site.pdf"), Lookup(revu, "Site.pdf - Bluebeam Revu", 45).DocumentName);
    }
}
