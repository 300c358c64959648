extern alias server;
using System;
using System.Collections.Generic;
using WebSocketSharp;
using Xunit;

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
                string big = new string('x', 5000);
                ws.Send("hello");
                ws.Send(big);
                Assert.True(Helpers.Until(() => received.Count == 2));
                Assert.Equal(new[] { "hello", big }, received);
                Assert.True(opened);
                Assert.True(ws.Ping());
                ws.Close();
                Assert.True(Helpers.Until(() => closeReason != null));
                Assert.Equal("", closeReason);
                Assert.Equal(WebSocketState.Closed, ws.ReadyState);
                Assert.False(ws.Ping());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
