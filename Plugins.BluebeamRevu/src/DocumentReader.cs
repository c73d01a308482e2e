/*
 * Parses a binary document list made of a fixed header that ends in an entry count, followed by
 * that many records, and returns the documents' metadata as DocumentFile objects in file order.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
    public static DocumentFile[] ReadAll(BinaryReader r)
    {
        //Header
        r.ReadUInt32(); //Header
        r.ReadInt64();  //DateTime
        r.ReadUInt32();
        r.ReadUInt32();
        // The count is unsigned and is cast to int, so a value above int.MaxValue turns negative
        // and Enumerable.Range throws.
        var dictionaryItemCount = r.ReadUInt32();
        //Dictionary
        return Enumerable.Range(1, (int)dictionaryItemCount).Select(ReadEntry).ToArray();

        DocumentFile ReadEntry(int i)
        {
            r.ReadInt64(); //Key
            r.ReadBoolean(); //Has value
            return ReadRevuDocument(r);
        }
    }

    private static DocumentFile ReadRevuDocument(BinaryReader r)
    {
        // Strings are length-prefixed as BinaryReader expects, and the name comes before the
        // folder, which is the reverse of the constructor's argument order.
        var fileName = r.ReadString();
        var rootPath = r.ReadString();
        var lastWriteTime = new DateTime(r.ReadInt64());
        var version = r.ReadInt32();
        var category = r.ReadString();
        var revision = r.ReadString().Trim();
        return new DocumentFile(rootPath, fileName, lastWriteTime, version, category, revision);
    }


}
