// Stand-in for the JumpList library: reads an automatic jump-list file (a compound file) and the
// entries of its DestList stream through OpenMcdf: each entry's path and last-modified time, and
// the application id from the file's name.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var reader = new BinaryReader(root.OpenStream("DestList"), Encoding.Unicode);
            return new AutomaticDestination(path, ReadDestList(reader));
        }

        /// <summary>
        /// The DestList stream: a 32-byte header (format version, entry count, ...), then each
        /// entry: an 8-byte checksum, five 16-byte fields (volume and object ids, birth ids, host
        /// name) and three 4-byte fields (entry number and two more), so the FILETIME it was last
        /// used is at byte 100, and its pin state at 108; from version 2 on, 16 more bytes; then
        /// the path's length in characters (at byte 112, or 128 from version 2 on) and the path in
        /// UTF-16; from version 2 on, 4 closing bytes.
        /// </summary>
        static List<DestListEntry> ReadDestList(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);

            var entries = new List<DestListEntry>();
            for (var i = 0; i < count; i++)
            {
                reader.ReadBytes(100);
                var lastModified = new DateTimeOffset(DateTime.FromFileTimeUtc(reader.ReadInt64()));
                reader.ReadInt32();
                if (version > 1)
                    reader.ReadBytes(16);
                var path = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
                if (version > 1)
                    reader.ReadBytes(4);
                entries.Add(new DestListEntry(path, lastModified));
            }
            return entries;
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, IReadOnlyList<DestListEntry> destListEntries)
        {
            SourceFile = sourceFile;
            AppId = new ApplicationId(Path.GetFileNameWithoutExtension(sourceFile));
            DestListEntries = destListEntries;
        }

        public string SourceFile { get; }

        public ApplicationId AppId { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    public class ApplicationId
    {
        public ApplicationId(string appId) => AppId = appId;

        public string AppId { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }

        public DateTimeOffset LastModified { get; }
    }
}
