/*
 * Starts an HttpListener on a free loopback port and serves requests one at a time on a background
 * task. Each context goes to handle, and then its response is closed; the caller stops the
 * returned listener to end serving. FreePort binds port 0, reads the port the system chose and
 * releases it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Belmetra.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 for the tests; each request is answered by handle.
    /// </summary>
    static class LoopbackServer
    {
        public static HttpListener Start(Action<HttpListenerContext> handle, out string url)
        {
            url = $"http://127.0.0.1:{FreePort()}/";
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    handle(context);
                    context.Response.Close();
                }
            });
            return server;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
