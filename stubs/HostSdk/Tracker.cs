// Stand-in for the host's tracker SDK: what the window in front is, and the document retrievers
// and status providers the plug-ins register for it. Plain host behaviour, only the members called.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public IntPtr WindowHandle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption { None, UseCaption, CacheByWindowTitle, CacheByDocumentName, FirstAvailable, SmartBased }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    /// <summary>
    /// A document the host remembers for a window: it stays up to date for a minute, and with
    /// UseCaption it matches only the same process and window title.
    /// </summary>
    public class DocumentCache
    {
        static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);
        readonly ApplicationInfo application;
        readonly DocumentCacheOption option;
        readonly DateTime createdUtc = DateTime.UtcNow;

        public DocumentInfo Document { get; }

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            this.application = application;
            this.option = option;
            Document = document;
        }

        public bool IsUpToDate() => DateTime.UtcNow - createdUtc < Lifetime;

        public bool IsMatch(ApplicationInfo other) =>
            string.Equals(application.ProcessName, other.ProcessName, StringComparison.OrdinalIgnoreCase) &&
            (option != DocumentCacheOption.UseCaption || application.WindowTitle == other.WindowTitle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);

        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    public enum ApplicationStatus { Functional, Private }

    public enum ApplicationStatusPriority { Low, Normal, High }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}
