using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Acrobat;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByWindowTitle)]
public class AcrobatRetreiver : DocumentRetreiverBase
{
    private string? m_WindowTitle;
    private DocumentInfo? m_DocumentInfo;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "AcroRd32", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        if (m_WindowTitle == application.WindowTitle)
            return m_DocumentInfo;

        m_DocumentInfo = GetFilePath();
        m_WindowTitle = application.WindowTitle;

        return m_DocumentInfo;
    }

    private DocumentInfo? GetFilePath()
    {
        object? acrobat = null;
        object? acroAvDoc = null;
        object? pdDoc = null;
        object? jsObject = null;
        try
        {
            acrobat = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.App")!);
            acroAvDoc = Invoke(acrobat!, "GetActiveDoc", BindingFlags.InvokeMethod);
            if (acroAvDoc == null)
            {
                ApplicationLog.WriteInfo("Can not get the AcroAvDoc interface");
                return null;
            }

            pdDoc = Invoke(acroAvDoc, "GetPDDoc", BindingFlags.InvokeMethod);
            jsObject = Invoke(pdDoc!, "GetJSObject", BindingFlags.InvokeMethod);
            object? fileName = Invoke(jsObject!, "GetFileName", BindingFlags.GetProperty);
            if (fileName != null)
            {
                string filePath = fileName.ToString()!;
                if (filePath.StartsWith("/"))
                {
                    filePath = filePath[1..2] + ":" + filePath[2..];
                    filePath = filePath.Replace('/', '\\');
                    return new DocumentInfo
                    {
                        DocumentGroupName = Path.GetFileName(filePath),
                        DocumentName = filePath,
                        DocumentType = "Adobe Acrobat"
                    };
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
        finally
        {
            if (jsObject != null)
                Marshal.ReleaseComObject(jsObject);

            if (pdDoc != null)
                Marshal.ReleaseComObject(pdDoc);

            if (acroAvDoc != null)
                Marshal.ReleaseComObject(acroAvDoc);

            if (acrobat != null)
                Marshal.ReleaseComObject(acrobat);
        }

        return null;
    }

    private static object Invoke(object target, string member, BindingFlags flags, params object[] prms)
    {
        return target.GetType().InvokeMember(member, flags, binder: null, target, prms);
    }
}
