/*
 * Runs a WebSocket server that takes JSON messages describing what a process (such as a browser)
 * is showing, and answers the tracker's document and privacy queries from them. DocumentExtension
 * deserializes each message into one of two static caches, keyed by process id or by lowercased
 * process name. GetDocument and IsPrivate read those caches, trying the id first and then the name
 * with an alias map. SocketPluginServiceConfigurator registers a retriever, whose constructor
 * builds the server, and a status provider. A timer repeats the launch step every minute.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Timers;

namespace Plugins.Socket
{
    public class BrowserMessage
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string Title { get; set; }
        public bool? IsPrivate { get; set; }
        public string Url { get; set; }
        public string DocumentType { get; set; }
        public string Document { get; set; }
        public string DocumentName { get; set; }
        public string DocumentGroup { get; set; }
    }

    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Both caches are assigned only in the constructor, so a DocumentSocketServer must exist
        /// before any lookup. Constructing another one replaces both caches and drops their
        /// entries.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        private int port = 22227;
        WebSocketServer webSocket;


        public DocumentSocketServer()
        {
            TimeSpan expiryTime = TimeSpan.FromMinutes(1);
            // Both caches get the same one-minute expiry span.
            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, expiryTime, null, null, null, false);
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, expiryTime, null, null, null, false);

            LaunchServer();

            // Kept only as a local, the timer calls RestartWebSocket every 60000 ms until the
            // process ends.
            System.Timers.Timer timerRestart = new System.Timers.Timer()
            {
                AutoReset = true,
                Interval = 60000 // check once per min
            };
            timerRestart.Elapsed += RestartWebSocket;
            timerRestart.Start();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var browserMessage = GetBrowserMessage(processName, processId);
            if (browserMessage == null)
                return null;

            return ParseBrowserMessage(browserMessage);
        }

        /// <summary>
        /// A message without DocumentType is reinterpreted as an address built from Url. A null
        /// name, whether sent or derived, makes the result null. A missing group is derived from
        /// the name and type, so a "project" message with Document "Alpha" yields name "Alpha" and
        /// group "Alpha".
        /// </summary>
        private static DocumentInfo ParseBrowserMessage(BrowserMessage browserMessage) 
        {
            if (browserMessage.DocumentType == null)
                return ParseAddress(browserMessage);
            
            var type = browserMessage.DocumentType;

            var name = browserMessage.DocumentName;
            if (name == null)
                name = ParseName(browserMessage.Document, type);
            if (name == null)
                return null;

            var group = browserMessage.DocumentGroup;
            if (group == null)
                group = ParseGroup(name, type);

            return new DocumentInfo
            {
                DocumentGroupName = group,
                DocumentName = name,
                DocumentType = type,
                Title = browserMessage.Title
            };
        }

        private static DocumentInfo ParseAddress(BrowserMessage browserMessage)
        {
            // This rewrites the cached message itself, so later lookups of the same entry take the
            // typed path directly. Because DocumentType is now non-null, the recursive call cannot
            // loop.
            browserMessage.Document = browserMessage.Url;
            browserMessage.DocumentType = "address";
            return ParseBrowserMessage(browserMessage);
        }

        /// <summary>
        /// "file" documents are normalized through UriParserHelper.TryParse, and an unparsable
        /// value becomes null. Every other type passes Document through unchanged, even when it is
        /// null.
        /// </summary>
        private static string ParseName(string document, string type)
        {
            switch (type)
            {
                case "file":
                    var uri = UriParserHelper.TryParse(document);
                    if (uri is null)
                        return null;
                    return uri.ToString();

                default:
                    return document;
            }

        }

        /// <summary>
        /// Addresses are grouped by URI host, or null if parsing fails. Any type other than project
        /// or address uses the last path segment, so name "C:\docs\plan.txt" gives group
        /// "plan.txt".
        /// </summary>
        private static string ParseGroup(string name, string type)
        {
            switch (type)
            {
                case "project":
                    return name;

                case "address":
                    var uri = UriParserHelper.TryParse(name); 
                    if (uri is null)
                        return null;

                    return uri.Host;

                default:
                    return Path.GetFileName(name);
            }
        }

        /// <summary>
        /// Returns null when no message is cached. Otherwise it returns the message's own flag,
        /// which may itself be null.
        /// </summary>
        public static bool? IsPrivate(string processName, int? processId)
        {
            var browserMessage = GetBrowserMessage(processName, processId);
            if (browserMessage == null)
                return null;

            return browserMessage.IsPrivate;
        }

        private static BrowserMessage GetBrowserMessage(string processName, int? processId)
        {
            // The id cache wins. The name fallback lowercases processName, so processName must be
            // non-null when the id misses. For example, "SearchHost.exe" becomes "searchhost.exe",
            // which the alias map turns into "explorer.exe".
            var browserMessage = DocumentCacheById.GetValueOrDefault(processId);
            if (browserMessage is null)
                browserMessage = DocumentCacheByProcessName.GetValueOrDefault((_mapProcessNames.GetValueOrDefault(processName.ToLower()))?.ToLower() ?? processName.ToLower());

            return browserMessage;
        }

        private void RestartWebSocket(object sender, ElapsedEventArgs e)
        {
            LaunchServer();
        }

        /// <summary>
        /// Keys are lowercase because lookups lowercase the incoming name first. These shell and
        /// search processes share whatever message was cached for explorer.exe.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            {"search.exe", "explorer.exe"},
            {"searchapp.exe", "explorer.exe"},
            {"searchui.exe", "explorer.exe"},
            {"startmenuexperiencehost.exe", "explorer.exe" },
            {"searchhost.exe", "explorer.exe" }
        };
    }

    //# For connect to client
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // WebSocketSharp then ignores the extensions the client requests during the handshake,
            // such as per-message compression.
            IgnoreExtensions = true;
        }

        /// <summary>
        /// A newer message for the same id or name replaces the earlier one. Name keys are
        /// lowercased here to match the key GetBrowserMessage builds.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            BrowserMessage msg = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            if (msg.ProcessId is null)
                DocumentSocketServer.DocumentCacheByProcessName[msg.ProcessName.ToLower()] = msg;
            else
                DocumentSocketServer.DocumentCacheById[msg.ProcessId.Value] = msg;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
        }
    }

    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        DocumentSocketServer documentSocketServer;

        /// <summary>
        /// Creating the retriever starts the server and its restart timer. The configurator does
        /// this once, at registration time.
        /// </summary>
        public SocketDocumentRetreiver()
        {
            documentSocketServer = new DocumentSocketServer();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

    public class SocketPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
            services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }

    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.High)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            /*
             * Return null if all functionality should be disabled.
             * Return ApplicationStatus.Private if tracking should be disabled.
             * Return ApplicationStatus.Functional if tracking should work as usual.
            */

            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            // No cached message, or a message with no flag, yields null. True maps to Private and
            // false to Functional.
            return isPrivate is null ? null : isPrivate.Value ? ApplicationStatus.Private : ApplicationStatus.Functional;
        }
    }
}
