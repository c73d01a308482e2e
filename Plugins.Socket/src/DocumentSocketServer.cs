using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Starts the browser socket on loopback at the class's port. The restart timer calls this
        /// every minute, so it starts only when the server is not listening; a failed start is
        /// logged and tried again by the timer.
        /// </summary>
        private void LaunchServer()
        {
            if (webSocket != null && webSocket.IsListening)
                return;

            try
            {
                webSocket = new WebSocketServer(IPAddress.Loopback, port);
                webSocket.AddWebSocketService<DocumentExtension>("/");
                webSocket.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
