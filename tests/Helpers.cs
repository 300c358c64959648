/*
 * Shared test helpers: a loopback port picker, a polling wait, and an echo server. The server
 * types come from the websocket-sharp assembly referenced under the extern alias server, which
 * keeps them apart from the client's WebSocketSharp namespace. The assembly attribute runs all
 * tests one after another; they share Settings.Default, PluginContext and fixed ports.
 */
extern alias server;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using WebSocketServer = server::WebSocketSharp.Server.WebSocketServer;
using WebSocketBehavior = server::WebSocketSharp.Server.WebSocketBehavior;
using ServerMessageEventArgs = server::WebSocketSharp.MessageEventArgs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Helpers
    {
        internal static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at
            // once, so the port is only likely, not certain, to still be free when a test uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits for the condition, up to the time-out; returns whether it came true.</summary>
        internal static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so one that is already true returns at
            // once. It is polled every 20 ms and may run one poll past the time-out.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>A websocket server on 127.0.0.1 that echoes every text message.</summary>
        internal static WebSocketServer EchoServer(int port)
        {
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.AddWebSocketService<Echo>("/echo");
            server.Start();
            return server;
        }

        private class Echo : WebSocketBehavior
        {
            /// <summary>
            /// Sends each text straight back on the same session, so the client receives its
            /// messages in the order it sent them.
            /// </summary>
            protected override void OnMessage(ServerMessageEventArgs e) => Send(e.Data);
        }
    }
}
