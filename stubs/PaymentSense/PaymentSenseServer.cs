// Stand-in for the PaymentSense server and its card terminal (a server and a device that can't
// be had here), on the WebSocketSharp-netstandard package's WebSocketServer. It accepts the POS
// plug-in's connection (?token=...&api-version=...) and, acting as the terminal, sends the
// pay-at-the-table requests to it as JSON-RPC 2.0 with fresh ids, returning the POS's answer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace PaymentSenseStandIn
{
    public sealed class PaymentSenseServer : IDisposable
    {
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);
        private readonly Uri url;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private WebSocketServer server;
        private Terminal connected;
        private int lastId;

        /// <param name="url">Where the plug-in connects, such as ws://127.0.0.1:5800/pat.</param>
        public PaymentSenseServer(string url)
        {
            this.url = new Uri(url);
        }

        /// <summary>The token and API version the POS connected with.</summary>
        public string Token { get; private set; }
        public string ApiVersion { get; private set; }
        public bool IsConnected => connected != null;

        public void Start()
        {
            server = new WebSocketServer(url.Scheme + "://" + url.Authority);
            server.AddWebSocketService(url.AbsolutePath, () => new Terminal(this));
            server.Start();
        }

        public void Stop()
        {
            server?.Stop();
            server = null;
            connected = null;
        }

        public void Dispose() => Stop();

        /// <summary>The tables open for the waiter with this PIN.</summary>
        public JObject TableList(string waiterId) => Request("tableListRequest", new JObject { ["waiterId"] = waiterId }, true);

        /// <summary>Locks a table, as "table (order number)" from the table list.</summary>
        public JObject TableLock(string tableId, string waiterId) => Request("tableLockRequest", new JObject { ["tableId"] = tableId, ["waiterId"] = waiterId }, true);

        /// <summary>
        /// The result of a card transaction on the table, amounts in pence; with payments, each
        /// one's amount and method.
        /// </summary>
        public void Transaction(string tableId, string waiterId, int amountBase, int amountGratuity, IEnumerable<(int amountPaid, string paymentMethod)> payments = null)
        {
            var parameters = new JObject
            {
                ["tableId"] = tableId,
                ["waiterId"] = waiterId,
                ["amountBase"] = amountBase,
                ["amountGratuity"] = amountGratuity,
            };
            if (payments != null)
            {
                parameters["payments"] = new JArray(payments.Select(p => new JObject { ["amountPaid"] = p.amountPaid, ["paymentMethod"] = p.paymentMethod }));
            }
            Request("transactionResponse", parameters, false);
        }

        /// <summary>Asks the POS for the table's receipt.</summary>
        public JObject Receipt(string tableId, string waiterId) => Request("posReceiptRequest", new JObject { ["tableId"] = tableId, ["waiterId"] = waiterId }, true);

        public void Unlock(string tableId, string waiterId) => Request("tableUnlockNotification", new JObject { ["tableId"] = tableId, ["waiterId"] = waiterId }, false);

        /// <summary>
        /// Sends one request; with an answer expected, waits for the message with its id and
        /// returns it (null when none comes in time).
        /// </summary>
        private JObject Request(string method, JObject parameters, bool answered)
        {
            Terminal terminal = connected ?? throw new InvalidOperationException("No POS is connected.");
            int id = Interlocked.Increment(ref lastId);
            var answer = new TaskCompletionSource<JObject>();
            if (answered)
            {
                pending[id] = answer;
            }
            terminal.SendText(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString());
            if (!answered)
            {
                return null;
            }
            bool came = answer.Task.Wait(AnswerTimeout);
            pending.TryRemove(id, out _);
            return came ? answer.Task.Result : null;
        }

        private sealed class Terminal : WebSocketBehavior
        {
            private readonly PaymentSenseServer owner;

            internal Terminal(PaymentSenseServer owner)
            {
                this.owner = owner;
            }

            internal void SendText(string text) => Send(text);

            protected override void OnOpen()
            {
                owner.Token = Context.QueryString["token"];
                owner.ApiVersion = Context.QueryString["api-version"];
                owner.connected = this;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                JObject message = JObject.Parse(e.Data);
                if (owner.pending.TryGetValue((int?)message["id"] ?? 0, out var answer))
                {
                    answer.TrySetResult(message);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                if (owner.connected == this)
                {
                    owner.connected = null;
                }
            }
        }
    }
}
