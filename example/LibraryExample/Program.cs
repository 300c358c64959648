extern alias server;
using System;
using Newtonsoft.Json.Linq;
using VALRINOR.WebSocketSharp;
using VALRINOR.WebSocketSharp.Client;
using WebSocketServer = server::WebSocketSharp.Server.WebSocketServer;
using WebSocketBehavior = server::WebSocketSharp.Server.WebSocketBehavior;
using ServerMessageEventArgs = server::WebSocketSharp.MessageEventArgs;

namespace LibraryExample
{
    public class GreetingResponse : WebSocketResponse
    {
        public string Greeting { get; set; }
        public int Letters { get; set; }
    }

    public class GreetingRequest : BaseWSRequest<GreetingResponse>
    {
        public string Name;
        public override string GetApiName() => "greet";
    }

    /// <summary>
    /// Starts a small websocket server on 127.0.0.1 that answers "greet" requests, then executes
    /// one request with DefaultWSClient and prints the typed reply.
    /// </summary>
    internal static class Program
    {
        private class Greeter : WebSocketBehavior
        {
            protected override void OnMessage(ServerMessageEventArgs e)
            {
                var request = JObject.Parse(e.Data);
                string name = (string)request["Body"]["Name"];
                // For example, Name "Ada" gives Greeting "Hello, Ada!" and Letters 3. A request
                // without Body.Name throws in this handler.
                var body = new JObject { ["Greeting"] = "Hello, " + name + "!", ["Letters"] = name.Length };
                Send(new JObject { ["RequestId"] = request["RequestId"], ["Body"] = body }.ToString());
            }
        }

        private static void Main(string[] args)
        {
            // The name comes from the first argument, or is world when there is none.
            string name = args.Length > 0 ? args[0] : "world";
            var server = new WebSocketServer("ws://127.0.0.1:5859");
            server.AddWebSocketService<Greeter>("/api");
            server.Start();

            var client = new DefaultWSClient("ws://127.0.0.1:5859", "api", true, c => { }, c => Console.WriteLine("client ready"));
            GreetingResponse reply = client.Execute(new GreetingRequest { Name = name });
            Console.WriteLine(reply.IsError ? "error: " + reply.ErrMsg : reply.Greeting + " (" + reply.Letters + " letters)");

            client.Dispose();
            server.Stop();
        }
    }
}
