/*
 * Exercises the client websocket library against real servers on fresh loopback ports. Three
 * layers are tested: the raw WebSocket's events and states (open, send, ping, close, failed
 * connect, lost connection); DefaultWSClient, which matches typed replies to requests; and
 * WebSocketAutoReConnector, which retries connects. Every server is stopped in a finally block so
 * the next test can reuse a port.
 */
extern alias server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VALRINOR.WebSocketSharp;
using VALRINOR.WebSocketSharp.Client;
using WebSocketSharp;
using WebSocketSharp.Bandwidth;
using Xunit;
using WebSocketServer = server::WebSocketSharp.Server.WebSocketServer;
using WebSocketBehavior = server::WebSocketSharp.Server.WebSocketBehavior;
using ServerMessageEventArgs = server::WebSocketSharp.MessageEventArgs;

namespace Tests
{
    public class WebSocketTests
    {
        [Fact]
        public void ConnectsSendsReceivesPingsAndCloses()
        {
            int port = Helpers.FreePort();
            var server = Helpers.EchoServer(port);
            try
            {
                var ws = new WebSocket("ws://127.0.0.1:" + port + "/echo");
                var received = new List<string>();
                string closeReason = null;
                bool opened = false;
                ws.OnOpen += (s, e) => opened = true;
                ws.OnMessage += (s, e) => { lock (received) received.Add(e.Data); };
                ws.OnClose += (s, e) => closeReason = e.Reason;
                ws.Connect();
                Assert.Equal(WebSocketState.Open, ws.ReadyState);
                // A long text checks that a large message comes back whole and after the short
                // one.
                string big = new string('x', 5000);
                ws.Send("hello");
                ws.Send(big);
                // Replies arrive on another thread, hence the lock in the handler and the polling
                // wait.
                Assert.True(Helpers.Until(() => received.Count == 2));
                Assert.Equal(new[] { "hello", big }, received);
                Assert.True(opened);
                Assert.True(ws.Ping());
                ws.Close();
                Assert.True(Helpers.Until(() => closeReason != null));
                // A close started by the client gives an empty reason. The lost-connection test
                // below expects a non-empty one.
                Assert.Equal("", closeReason);
                Assert.Equal(WebSocketState.Closed, ws.ReadyState);
                // Ping reports success only while the socket is open.
                Assert.False(ws.Ping());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void FailedConnectRaisesErrorAndCloseThenConnectsAgain()
        {
            int port = Helpers.FreePort();
            var ws = new WebSocket("ws://127.0.0.1:" + port + "/echo");
            var events = new List<string>();
            ws.OnError += (s, e) => events.Add("error " + e.Exception.GetType().Name);
            ws.OnClose += (s, e) => events.Add("close");
            ws.OnMessage += (s, e) => throw new InvalidOperationException("handler failed");

            // Nothing listens yet, yet Connect does not throw. It raises OnError with a
            // SocketException and then OnClose, in that order, and leaves the socket Closed.
            ws.Connect();
            Assert.Equal(new[] { "error SocketException", "close" }, events);
            Assert.Equal(WebSocketState.Closed, ws.ReadyState);

            var server = Helpers.EchoServer(port);
            try
            {
                // The same WebSocket object can connect again after a failed attempt.
                ws.Connect();
                Assert.Equal(WebSocketState.Open, ws.ReadyState);
                ws.Send("boom");
                Assert.True(Helpers.Until(() => events.Contains("error InvalidOperationException")));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LostConnectionClosesWithAReason()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var request = new StringBuilder();
                    while (!request.ToString().EndsWith("\r\n\r\n"))
                    {
                        request.Append((char)stream.ReadByte());
                    }
                    // This takes the Sec-WebSocket-Key value from the fifth request line (index
                    // 4). It relies on the order of the client's handshake headers.
                    string key = request.ToString().Split('\n')[4].Split(':')[1].Trim();
                    // Builds the accept value as RFC 6455 specifies: SHA-1 of the key joined with
                    // the protocol's fixed GUID, then Base64-encoded.
                    string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                    // The connection stays open for 300 ms after the handshake. Disposing the
                    // client then drops it without a close frame, which the client sees as a lost
                    // connection.
                    System.Threading.Thread.Sleep(300);
                }
            });
            var ws = new WebSocket("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            string reason = null;
            ws.OnClose += (s, e) => reason = e.Reason;
            ws.Connect();
            Assert.Equal(WebSocketState.Open, ws.ReadyState);
            Assert.True(Helpers.Until(() => reason != null));
            Assert.NotEqual("", reason);
            Assert.Equal(WebSocketState.Closed, ws.ReadyState);
            listener.Stop();
        }
    }

    public class AddResponse : WebSocketResponse
    {
        public int Sum { get; set; }
    }

    /// <summary>
    /// The Rpc service reads ApiName, RequestId and Body.A/B/Delay from what the client sends. The
    /// public fields therefore travel inside Body, and Api lets a test ask for a name the service
    /// ignores.
    /// </summary>
    public class AddRequest : BaseWSRequest<AddResponse>
    {
        public int A;
        public int B;
        public int Delay;
        public string Api = "add";
        public override string GetApiName() => Api;
    }

    public class DefaultWSClientTests
    {
        /// <summary>Answers "add" requests with the sum, after their delay, and leaves others unanswered.</summary>
        private class Rpc : WebSocketBehavior
        {
            protected override void OnMessage(ServerMessageEventArgs e)
            {
                var request = JObject.Parse(e.Data);
                if ((string)request["ApiName"] == "add")
                {
                    var body = new JObject { ["Sum"] = (int)request["Body"]["A"] + (int)request["Body"]["B"] };
                    // The reply carries only RequestId and Body and is sent after Delay ms through
                    // Task.Delay. The handler does not block, so a later request can be answered
                    // first.
                    Task.Delay((int)request["Body"]["Delay"]).ContinueWith(t => Send(new JObject { ["RequestId"] = request["RequestId"], ["Body"] = body }.ToString()));
                }
            }
        }

        [Fact]
        public void ExecuteReturnsTheTypedReplyTimesOutAndThrowsWhenClosed()
        {
            int port = Helpers.FreePort();
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.AddWebSocketService<Rpc>("/rpc");
            server.Start();
            bool ready = false;
            // ready is true straight after construction, so this constructor connects and runs the
            // last callback before it returns.
            var client = new DefaultWSClient("ws://127.0.0.1:" + port + "/", "/rpc", true, c => { }, c => ready = true);
            try
            {
                Assert.True(ready);
                AddResponse reply = client.Execute(new AddRequest { A = 2, B = 40 });
                Assert.Equal(42, reply.Sum);
                Assert.False(reply.IsError);

                AddResponse unanswered = client.Execute(new AddRequest { Api = "nothing" });
                // An unanswered request comes back as an error with a message rather than waiting
                // forever, so Execute has a time-out.
                Assert.True(unanswered.IsError);
                Assert.NotEmpty(unanswered.ErrMsg);

                // A reply that comes after its request timed out is not taken for the next one's.
                Assert.True(client.Execute(new AddRequest { A = 1, Delay = 3500 }).IsError);
                // The late reply (Sum 1) arrives 3500 ms after its request. Pausing brings the
                // next request nearer that moment. Getting 42 back shows the stale RequestId was
                // not matched to it.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(42, client.Execute(new AddRequest { A = 2, B = 40 }).Sum);

                // Requests executed at once each get their own reply.
                var first = Task.Run(() => client.Execute(new AddRequest { A = 1, Delay = 500 }));
                System.Threading.Thread.Sleep(100);
                // This request goes out 100 ms later with no delay, so its reply (2) arrives
                // before the first one's (1, after 500 ms). Replies are matched by RequestId, not
                // by arrival order.
                Assert.Equal(2, client.Execute(new AddRequest { A = 2 }).Sum);
                Assert.Equal(1, first.Result.Sum);

                server.Stop();
                // With the server stopped, the test expects Execute to throw
                // NotImplementedException.
                Assert.Throws<NotImplementedException>(() => client.Execute(new AddRequest()));

                WebSocket socket = new WebSocket("ws://127.0.0.1:" + port + "/rpc");
                // This only checks that a client built from an existing socket passed by ref can
                // be disposed without throwing.
                new DefaultWSClient(ref socket).Dispose();
            }
            finally
            {
                client.Dispose();
                server.Stop();
            }
        }
    }

    public class WebSocketAutoReConnectorTests
    {
        [Fact]
        public void ReconnectsAfterTheServerReturns()
        {
            int port = Helpers.FreePort();
            var server = Helpers.EchoServer(port);
            var ws = new WebSocket("ws://127.0.0.1:" + port + "/echo");
            // The test further down passes 2 and counts 2 to 3 failed connects, which treats the
            // second argument as the try limit. The third argument is the wait between tries.
            var reConnector = new WebSocketAutoReConnector(ref ws, 100, TimeSpan.FromMilliseconds(100));
            int connected = 0;
            reConnector.OnConnected += socket => connected++;
            try
            {
                reConnector.Start(true);
                Assert.Equal(WebSocketState.Open, ws.ReadyState);
                // A close that comes while the first run of the worker is still busy is left to
                // that run, so the server goes away only once it has ended.
                Assert.True(Helpers.Until(() => connected == 1));
                System.Threading.Thread.Sleep(200);
                server.Stop();
                // C# cannot keep a ref to this local beyond the constructor call. For ws to read
                // Open again, the reconnector must reopen this same WebSocket object.
                Assert.True(Helpers.Until(() => ws.ReadyState == WebSocketState.Closed));
                server = Helpers.EchoServer(port);
                Assert.True(Helpers.Until(() => ws.ReadyState == WebSocketState.Open));
            }
            finally
            {
                reConnector.Dispose();
                server.Stop();
            }
        }

        [Fact]
        public void StopsAfterItsMaximumTries()
        {
            var ws = new WebSocket("ws://127.0.0.1:" + Helpers.FreePort() + "/echo");
            int attempts = 0;
            bool gaveUp = false;
            ws.OnClose += (s, e) => attempts++;
            var reConnector = new WebSocketAutoReConnector(ref ws, 2, TimeSpan.FromMilliseconds(50));
            // No server ever listens here, so OnConnected also fires once the tries are spent.
            reConnector.OnConnected += socket => gaveUp = true;
            reConnector.Start();
            Assert.True(Helpers.Until(() => gaveUp));
            int afterGivingUp = attempts;
            System.Threading.Thread.Sleep(500);
            Assert.Equal(afterGivingUp, attempts);
            // Two tries give two closes, with room for one more close from the final attempt.
            Assert.InRange(attempts, 2, 3);
            Assert.NotEqual(WebSocketState.Open, ws.ReadyState);
            reConnector.Dispose();

            // Disposed while it retries, it tries no more.
            var endless = new WebSocketAutoReConnector(ref ws, 1000, TimeSpan.FromMilliseconds(50));
            endless.Start();
            Assert.True(Helpers.Until(() => attempts > afterGivingUp));
            endless.Dispose();
            // The 200 ms lets a try already under way finish. The following 500 ms must then add
            // no close.
            System.Threading.Thread.Sleep(200);
            int afterDisposing = attempts;
            System.Threading.Thread.Sleep(500);
            Assert.Equal(afterDisposing, attempts);
        }
    }
}
