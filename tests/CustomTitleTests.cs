using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// The value is bool.ToString(), so "True" or "False".
    /// </summary>
    const string JumpListsOn = "Plugin.CustomTitle.JumpList.Enabled";

    static string LocalRules(string dataDir) =>
        Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", CustomTitleFileWatcher.FileName);

    /// <summary>Starts the part on a data folder whose local rules file holds the given lines.</summary>
    static (Host.PluginHost Host, IDocumentRetreiver Retriever) Start(bool jumpLists, params string[] rules)
    {
        var dataDir = TestHost.NewFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules(dataDir))!);
        File.WriteAllLines(LocalRules(dataDir), rules);
        var host = TestHost.Start(typeof(CustomTitlePlugin).Assembly,
            new Dictionary<string, string> { [JumpListsOn] = jumpLists.ToString() }, dataDir);
        return (host, host.Resolve<IEnumerable<IDocumentRetreiver>>().Single());
    }

    static DocumentInfo Lookup(IDocumentRetreiver retriever, string process, string title, int processId = 500) =>
        retriever.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = processId });

    /// <summary>
    /// Writes a jump-list file (DestList version 4) listing the paths, newest last: each entry's
    /// FILETIME at byte 100, the path's length at byte 128.
    /// </summary>
    static void WriteJumpList(string appId, params string[] paths)
    {
        var folder = Path.Combine(TestHost.ApplicationData, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(folder);
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        writer.Write(4);
        writer.Write(paths.Length);
        writer.Write(new byte[24]);
        for (var i = 0; i < paths.Length; i++)
        {
            writer.Write(new byte[100]);
            // Entry i is stamped i - n minutes from now. With 5 paths the first is 5 minutes old
            // and the last 1 minute, so later paths are newer.
            writer.Write(DateTime.UtcNow.AddMinutes(i - paths.Length).ToFileTimeUtc());
            writer.Write(0);
            writer.Write(new byte[16]);
            // The length counts UTF-16 characters, two bytes each, not bytes.
            writer.Write((ushort)paths[i].Length);
            writer.Write(Encoding.Unicode.GetBytes(paths[i]));
            writer.Write(0);
        }
        using var root = RootStorage.Create(Path.Combine(folder, appId + ".automaticDestinations-ms"));
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }

    /// <summary>
    /// The old rules file sits at the data folder's root with a tab between process and pattern.
    /// Once moved, the local file is the only source, so its edited pattern must replace the old
    /// one. Eventually retries because the edit is seen only after the watcher notices it.
    /// </summary>
    [Fact]
    public void AtStartAnEditedOldRulesFileMovesIntoTheContentFolderAndEditsCountOnTheNextLookup()
    {
        var dataDir = TestHost.NewFolder();
        File.WriteAllText(Path.Combine(dataDir, "CustomTitle"), "notepad\t(.+) - Notepad");
        using var host = TestHost.Start(typeof(CustomTitlePlugin).Assembly, dataDir: dataDir);
        var retriever = host.Resolve<IEnumerable<IDocumentRetreiver>>().Single();

        Assert.False(File.Exists(Path.Combine(dataDir, "CustomTitle")));
        Assert.Equal("todo.txt", Lookup(retriever, "notepad", "todo.txt - Notepad").DocumentName);

        File.WriteAllText(LocalRules(dataDir), "notepad\t(.+) - Editor");
        Assert.Equal("plan.txt", TestHost.Eventually(() => Lookup(retriever, "notepad", "plan.txt - Editor"))?.DocumentName);
        Assert.Null(Lookup(retriever, "notepad", "other.txt - Notepad"));

        var freshDataDir = TestHost.NewFolder();
        // An empty old file must still be moved, giving an empty local file.
        File.WriteAllText(Path.Combine(freshDataDir, "CustomTitle"), "");
        using var fresh = TestHost.Start(typeof(CustomTitlePlugin).Assembly, dataDir: freshDataDir);
        Assert.False(File.Exists(Path.Combine(freshDataDir, "CustomTitle")));
        Assert.Equal("", File.ReadAllText(LocalRules(freshDataDir)));
    }

    [Fact]
    public void ARuleGivesGroupAndNameFromTheTitleAndTheCommonRulesCountToo()
    {
        // The common rules file lies beside the plug-in assembly. It is deleted in finally so
        // later tests never read it.
        var commonRules = Path.Combine(Path.GetDirectoryName(typeof(CustomTitlePlugin).Assembly.Location)!, CustomTitleFileWatcher.FileName);
        File.WriteAllText(commonRules, "commonapp\t\\[(\\w+)\\]");
        try
        {
            // Columns: process, group pattern, an empty column, then a name pattern whose capture
            // gives the name. "CAD" must match the rule for "cad", so the process name compares
            // without case.
            var (host, retriever) = Start(false, "cad\t(\\w+) - Cad\t\t- Cad \\((.+)\\)");
            using (host)
            {
                var document = Lookup(retriever, "CAD", "Bracket - Cad (C:/parts/bracket.prt)");
                Assert.Equal(("Bracket", "C:/parts/bracket.prt", "file"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
                Assert.Null(Lookup(retriever, "cad", "Start page"));
                Assert.Null(Lookup(retriever, "other", "Bracket - Cad (x)"));
                Assert.Equal("Site", Lookup(retriever, "commonapp", "[Site] map").DocumentGroupName);
            }
        }
        finally
        {
            File.Delete(commonRules);
        }
    }

    [Fact]
    public void CommentsLinesWithoutProcessAndBlankColumnsAreReadAsUnset()
    {
        // The "#" line and the line with an empty process must be ignored. Columns holding only
        // spaces count as unset, so "budget.xls" gets "budget" as both group and name. "notes"
        // misses \w+\.xls and falls through to the last rule.
        var (host, retriever) = Start(false,
            "# sheet\t(.+)",
            "\tsheet\t(.+)",
            "sheet\t(\\w+)\\.xls\t\t   \t\t\t \t ",
            "sheet\t(.+)");
        using (host)
        {
            var document = Lookup(retriever, "sheet", "budget.xls");
            Assert.Equal(("budget", "budget"), (document.DocumentGroupName, document.DocumentName));
            Assert.Equal("notes", Lookup(retriever, "sheet", "notes").DocumentGroupName);
        }
    }

    [Fact]
    public void FormatsExpandThePlaceholdersAndARuleWhosePatternMissesIsSkipped()
    {
        // Column 7 is the group format and column 8 the name format, with $n taken from the
        // patterns' captures. Worked example: "Gearbox v3" gives "Gearbox" and "Gearbox (version
        // 3)". The second rule's group format is plain text, used when the first pattern misses.
        var (host, retriever) = Start(false,
            "viewer\t^(\\w+) v(\\d+)\t\t^(\\w+) v(\\d+)\t\t\t$1\t$1 (version $2)",
            "viewer\t(.+)\t\t\t\t\t[fallback]");
        using (host)
        {
            var document = Lookup(retriever, "viewer", "Gearbox v3");
            Assert.Equal(("Gearbox", "Gearbox (version 3)"), (document.DocumentGroupName, document.DocumentName));
            Assert.Equal("[fallback]", Lookup(retriever, "viewer", "no version here").DocumentGroupName);
        }
    }

    [Fact]
    public void WithJumpListsOnTheDocumentIsTheRecentFilesFullPath()
    {
        // Only "/home/user/docs/Quarterly.docx" must match "Quarterly". The old copy is an older
        // entry. "Quarterly.v2" and "Quarterly2" name other files, and the ".bak" file comes from
        // another app id.
        WriteJumpList("1a2b3c", "/home/user/old/Budget.docx", "/home/user/old/Quarterly.docx", "/home/user/docs/Quarterly.docx", "/home/user/docs/Quarterly.v2.docx", "/home/user/docs/Quarterly2.docx");
        WriteJumpList("4d5e6f", "/home/user/docs/Quarterly.docx.bak");
        var (host, retriever) = Start(true, "winword\t(.+) - Word");
        using (host)
        {
            var document = Lookup(retriever, "WINWORD", "Quarterly - Word", 901);
            Assert.Equal(("Quarterly", "/home/user/docs/Quarterly.docx"), (document.DocumentGroupName, document.DocumentName));

            // The process's jump list, rewritten since, is searched as it now stands.
            WriteJumpList("1a2b3c", "/home/user/old/Budget.docx", "/home/user/docs/Budget.docx");
            Assert.Equal("/home/user/docs/Budget.docx", Lookup(retriever, "WINWORD", "Budget - Word", 901).DocumentName);
        }
    }

    [Fact]
    public void AFileMissingFromTheJumpListsIsAskedForEightTimesBeforeItsTitleNameIsCached()
    {
        // Lookups 1 to 7 of Minutes miss the jump lists and give the title's name, and the 8th
        // finds the new entry. Agenda misses 8 times, so its title name is then kept even after it
        // appears in a jump list.
        var (host, retriever) = Start(true, "winword\t(.+) - Word");
        using (host)
        {
            for (var lookup = 1; lookup <= 7; lookup++)
                Assert.Equal("Minutes", Lookup(retriever, "winword", "Minutes - Word", 902).DocumentName);
            WriteJumpList("7a8b9c", "/home/user/docs/Minutes.docx");
            Assert.Equal("/home/user/docs/Minutes.docx", Lookup(retriever, "winword", "Minutes - Word", 902).DocumentName);

            for (var lookup = 1; lookup <= 8; lookup++)
                Assert.Equal("Agenda", Lookup(retriever, "winword", "Agenda - Word", 903).DocumentName);
            WriteJumpList("0c1d2e", "/home/user/docs/Agenda.docx");
            Assert.Equal("Agenda", Lookup(retriever, "winword", "Agenda - Word", 903).DocumentName);
        }
    }
}
