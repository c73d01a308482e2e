/*
 * Reports which document is open in a running Inventor process. CheckForProcess matches the
 * process name "Inventor", ignoring case. GetDocumentInfo then reads the active document's full
 * path through COM automation and caches each non-null result under the window title. If the COM
 * call is rejected with the retry-later error, the cached entry for that title is returned, or
 * null if there is none. The COM application object is released after each read.
 */
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.SmartBased)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Compared with the exception's ErrorCode after that signed value is reinterpreted as
    /// unsigned.
    /// </summary>
    private const uint RpcServerCallRetryLater = 2147549450u;

    private readonly Dictionary<string, DocumentInfo> _cachedInfo = [];

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            var documentInfo = GetData();
            // Null reads are not cached, so a later busy call still falls back to the last real
            // document for that title.
            if (documentInfo != null)
                _cachedInfo[application.WindowTitle] = documentInfo;
            return documentInfo;
        }
        catch (COMException ex) when (unchecked((uint)ex.ErrorCode) == RpcServerCallRetryLater)
        {
            // The application is busy; the document last read for this window is answered instead.
            return _cachedInfo.GetValueOrDefault(application.WindowTitle);
        }
    }

    private DocumentInfo? GetData()
    {
        dynamic? invApplication = null;

        try
        {
            invApplication = MarshalEx.GetActiveObject("Inventor.Application");
            dynamic? doc = ReflectionDynamicWrapperExtension.Wrap(invApplication).ActiveDocument;

            dynamic? documentFullFileName = ReflectionDynamicWrapperExtension.Wrap(doc).FullFileName;
            // An empty or missing path yields null, leaving any cached entry untouched.
            if (string.IsNullOrEmpty(documentFullFileName))
                return null;

            var documentInfo = new DocumentInfo
            {
                DocumentGroupName = Path.GetFileName(documentFullFileName),
                DocumentName = documentFullFileName
            };
            documentInfo.DocumentType = "AutoCAD DrawingÉ";
            return documentInfo;
        }
        finally
        {
            // Done in finally so the reference is released even when a property read throws,
            // including the retry-later case.
            if (invApplication != null)
                Marshal.FinalReleaseComObject(invApplication);
        }
    }
}
