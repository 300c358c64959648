/*
 * Drives a payment terminal over a JSON-RPC WebSocket: Connect opens the socket, then
 * GetTerminals, Payment, Refund and CloseSession each send one request through Send and block on
 * its reply. Ws_OnMessage parses every incoming text message into the shared messages list, and
 * Send polls that list by id until a reply appears, the socket closes or five minutes pass.
 * Terminal notifications are raised through OnMessageReceived. A signature-verification request
 * opens a CardWindow, and its answer is sent back under the request's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Brarovo.Front.Api.PaymentSensePlugin.Properties;
using WebSocketSharp;

namespace Brarovo.Front.Api.PaymentSensePlugin
{
    public class PaymentSense
    {
        /// <summary>
        /// Request counter shared by all instances and read only through id.
        /// </summary>
        private static int _id;

        private string url;

        private WebSocket ws;


        /// <summary>
        /// Closes the open signature-verification window; set from Verify's result and invoked when
        /// the terminal reports that verification timed out or completed.
        /// </summary>
        private Action cancel_verification;

        /// <summary>
        /// Messages received since the last Send; Ws_OnMessage writes to it and Send polls it, both
        /// under a lock on the list.
        /// </summary>
        private List<MessageBase> messages { get; set; }

        /// <summary>
        /// Set when the socket reports an error; Connect treats it as a failed connection.
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// Each read increments the counter and returns the new value, so the first request gets 1
        /// and no two reads return the same value.
        /// </summary>
        private static int id
        {
            get
            {
                _id++;
                return _id;
            }
        }


        /// <summary>
        /// Raised from Ws_OnMessage with the notificationValue of each terminalNotification.
        /// </summary>
        public event EventHandler<string> OnMessageReceived;


        public PaymentSense(string url, string token, string api_version)
        {
            this.messages = new List<MessageBase>();
            // Token and API version travel as query-string parameters of the socket URL.
            this.url = string.Format("{0}?token={1}&api-version={2}", url, token, api_version);
            this.ws = new WebSocket(this.url);
            this.ws.OnOpen += Ws_OnOpen;
            this.ws.OnClose += Ws_OnClose;
            this.ws.OnError += Ws_OnError;
            this.ws.OnMessage += Ws_OnMessage;
            // Makes ping frames reach Ws_OnMessage, where they are logged and answered.
            this.ws.EmitOnPing = true;
            this.Error = false;
        }

        private void Ws_OnError(object sender, ErrorEventArgs e)
        {
            PluginContext.Log.Error(e.Exception.ToString());
            PluginContext.Operations.AddErrorMessage(e.Exception.Message, "PaymentSense");
            Error = true;
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            // A whitespace-only reason is ignored; any other reason is shown to the user and
            // logged.
            if (e.Reason?.Trim() == "")
                return;
            PluginContext.Operations.AddErrorMessage(e.Reason, "PaymentSense");
            PluginContext.Log.Info(e.Reason);
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            PluginContext.Log.Info("Connected");
        }

        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            // A ping is answered with a ping and goes no further.
            if (e.IsPing)
            {
                PluginContext.Log.Info("ping");
                this.ws.Ping();
                return;
            }

            var request = e.Data;
            PluginContext.Log.Info("Answer: " + request);

            // Data is logged before this check, so non-text frames appear in the log but are never
            // parsed.
            if (!e.IsText)
                return;

            var message = Newtonsoft.Json.JsonConvert.DeserializeObject<MessageBase>(request);

            if (message == null)
                return;

            if (message.method == "terminalNotification")
            {
                this.OnMessageReceived?.Invoke(this, message.@params.notificationValue);
            }

            if (message.method == "signatureVerificationRequest")
            {
                // Verify waits up to 10 seconds for the window to exist and returns the action
                // that closes it.
                this.cancel_verification = Verify(message.id);
            }

            if (message.method == "terminalNotification")
            {
                if (message.@params.notificationValue == "SIGNATURE_VERIFICATION_TIMEOUT" ||
                    message.@params.notificationValue == "SIGNATURE_VERIFICATION_PROCESS_COMPLETED")
                {
                    // The window belongs to the UI thread, so it is closed through the dispatcher.
                    Application.Current.Dispatcher.Invoke(() => { cancel_verification?.Invoke(); });
                }
            }


            message.raw = request;
            // Every parsed message is kept so the polling loop in Send can find the reply by id.
            // The list is shared with that loop's thread, so it is locked.
            lock (this.messages)
            {
                this.messages.Add(message);
            }
        }

        /// <summary>
        /// Shows a CardWindow on the UI thread and returns an action that closes it; the answer is
        /// sent later, when the dialog closes.
        /// </summary>
        public Action Verify(int id)
        {
            Action out_action = null;
            CardWindow container = null;

            // Released once the window and its close action exist, so the caller gets the action
            // instead of null while the dialog is still opening.
            var sm = new Semaphore(0, 1);
            Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    container = new CardWindow();
                    out_action = () => { container.Close(); };
                    sm.Release();
                    // ShowDialog blocks this dispatcher callback until the window closes, which is
                    // why the semaphore is released before it.
                    container.ShowDialog();

                    // Success is null when the close action shut the window, and then no answer is
                    // sent; otherwise the accepted flag goes back under the request's id.
                    if (container.Success.HasValue)
                        Send(new VerifyAnswer()
                        {
                            id = id,
                            result = new VerifyResult()
                            {
                                accepted = container.Success.Value
                            }
                        }, id);
                });
            });
            // If the window does not appear within 10 seconds, the wait ends and null is returned.
            sm.WaitOne((int) TimeSpan.FromSeconds(10).TotalMilliseconds);

            return out_action;
        }

        public bool Connect()
        {
                this.ws.Connect();
            // Waits two seconds so an error raised during the handshake can set Error before the
            // state is checked.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            return this.ws.ReadyState == WebSocketState.Open && !this.Error;
        }

        public TerminalsResult GetTerminals()
        {
            // Blocks on Send; a timeout, a closed socket or an error reply all give something
            // other than a TerminalsResult, so null is returned.
            var result = this.Send(new MessageBase()
            {
                method = "connectedTerminals"
            }).Result;
            return result as TerminalsResult;
        }

        public PaymentResult Payment(string tid, decimal amount)
        {
            // Amount is sent in minor units and the cast truncates, so 12.345 becomes 1234; a
            // failed or error reply returns null.
            var result = this.Send(new MessageBase()
            {
                method = "sale",
                @params = new Params()
                {
                    tpi = tid,
                    currency = Settings.Default.currency,
                    amount = (int) (amount * 100)
                }
            }).Result;
            return result as PaymentResult;
        }

        public PaymentResult Refund(string tid, decimal amount)
        {
            var result = this.Send(new MessageBase()
            {
                method = "refund",
                @params = new Params()
                {
                    tpi = tid,
                    currency = Settings.Default.currency,
                    amount = (int)(amount * 100)
                }
            }).Result;
            return result as PaymentResult;
        }

        public async Task<MessageBase> Send(MessageBase message, int message_id = -1)
        {
            lock (this.messages)
            {
                // Drops replies left over from earlier requests before this one is sent.
                this.messages.Clear();
            }
            try
            {
                // -1 means a fresh id from the counter; Verify passes the id of the request it
                // answers.
                if (message_id == -1)
                    message_id = id;
                message.id = message_id;
                message.jsonrpc = "2.0";
                // Null properties are left out, but value-type fields such as amount are always
                // written, so reportEndOfDay sends amount 0.
                var out_message = Newtonsoft.Json.JsonConvert.SerializeObject(message,
                    new Newtonsoft.Json.JsonSerializerSettings()
                        {NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore});

                PluginContext.Log.Info("Sending: " + out_message);
                this.ws.Send(out_message);
                // Polls once a second on a pool thread for up to five minutes; null means the
                // socket closed or no reply came.
                return await Task.Run(() =>
                {
                    var dt = DateTime.Now;
                    while (DateTime.Now.Subtract(dt).TotalMinutes < 5)
                    {
                        if (this.ws.ReadyState != WebSocketState.Open)
                            return null;
                        MessageBase result;
                        lock (this.messages)
                        {
                            // Takes the newest message carrying this id.
                            result = this.messages.LastOrDefault(a => a.id == message_id);
                        }
                        if (result != null)
                        {
                            // Error replies are returned as a plain MessageBase, so callers that
                            // cast to a typed result get null.
                            if (result.error != null)
                                return result;
                            // raw is deserialized again into the type for the request's method;
                            // any other method gets the plain envelope.
                            switch (message.method)
                            {
                                case "connectedTerminals":
                                    return
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<TerminalsResult>(result.raw);
                                case "sale":
                                    return
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentResult>(result.raw);
                                case "refund":
                                    return
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentResult>(result.raw);
                                case "reportEndOfDay":
                                    return
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<CloseSessionResult>(
                                            result.raw);
                                default:
                                    return result;
                            }
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }

                    return null;
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                // Errors are logged and then rethrown to the caller.
                throw e;
            }
        }

        public void Close()
        {
            // Errors from closing are only logged.
            try
            {
                this.ws.Close();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public CloseSessionResult CloseSession(string tid)
        {
            // Only tpi is set, so currency is left out of the JSON.
            var result = this.Send(new MessageBase()
            {
                method = "reportEndOfDay",
                @params = new Params()
                {
                    tpi = tid,
                }
            }).Result;
            return result as CloseSessionResult;
        }
    }
}
