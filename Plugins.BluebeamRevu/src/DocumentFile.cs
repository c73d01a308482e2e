using System;

/// <summary>
/// Immutable holder for one entry read from the data file.
/// </summary>
internal class DocumentFile
{
    private readonly string directory;
    private readonly string fileName;
    private readonly DateTime lastWriteTime;
    private readonly Int32 version;
    private readonly string category;
    private readonly string revision;
    /// <summary>
    /// Bluebeam metadata
    /// </summary>
    public string Directory => directory;
    /// <summary>
    /// Bluebeam metadata
    /// </summary>
    public string FileName => fileName;

    /// <summary>
    /// Bluebeam metadata
    /// </summary>
    public DateTime LastWriteTime => lastWriteTime;
    /// <summary>
    /// Bluebeam metadata
    /// </summary>
    public Int32 Version => version;
    /// <summary>
    /// Bluebeam metadata
    /// </summary>
    public string Category => category;
    /// <summary>
    /// Bluebeam metadata
    /// </summary>
    public string Revision => revision;

    /// <summary>
    /// Values are stored exactly in parameter order, so callers must pass the arguments in this
    /// order.
    /// </summary>
    public DocumentFile(string directory, string fileName, DateTime lastWriteTime, Int32 version, string category, string revision)
    {
        this.directory = directory;
        this.fileName = fileName;
        this.lastWriteTime = lastWriteTime;
        this.version = version;
        this.category = category;
        this.revision = revision;
    }
}
