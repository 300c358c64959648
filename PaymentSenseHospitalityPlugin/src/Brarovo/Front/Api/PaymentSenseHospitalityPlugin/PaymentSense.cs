/*
 * Keeps a WebSocket link to the PaymentSense server and answers its JSON-RPC requests for paying
 * at the table. It lists open orders as tables, locks an order for payment, adds the terminal's
 * payments and tips, and returns bill text as receipt lines. Ws_OnMessage dispatches by method. A
 * tableLockRequest starts Payment on a worker task, which registers a queue in responses under the
 * order id and polls it, while Ws_OnMessage enqueues later messages for that order there; messages
 * for orders with no queue are handled inline. Connect, the error and close handlers and the ping
 * timer share the Connecting, Connected, Error and reconnect flags to drive reconnection.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.PaymentSenseHospitalityPlugin.PaymentSenseTypes;
using Brarovo.Front.Api.PaymentSenseHospitalityPlugin.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace Brarovo.Front.Api.PaymentSenseHospitalityPlugin
{
    internal sealed class PaymentSense
    {
        /// <summary>
        /// Backing counter for Id; it is static, so every instance draws ids from the same
        /// sequence.
        /// </summary>
        private static int _id;
        private readonly string url;
        private readonly WebSocket ws;
        /// <summary>
        /// One queue per order that Payment has locked; Ws_OnMessage enqueues follow-up messages
        /// and Payment's loop dequeues them. When an order has no key here, its messages are
        /// handled directly in Ws_OnMessage.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentQueue<MessageBase>> responses = new ConcurrentDictionary<Guid, ConcurrentQueue<MessageBase>>();
        /// <summary>
        /// Read once when the instance is created, so a changed setting needs a new instance.
        /// </summary>
        private readonly bool filterTables = Settings.Default.filter_tables_by_waiter;
        /// <summary>
        /// True while the background retry loop runs; it also keeps the error and close handlers
        /// from repeating the "No connection" message on every failed attempt. Close clears it to
        /// end the loop.
        /// </summary>
        private bool reconnect;
        /// <summary>
        /// Set for the duration of Connect so the error and close handlers and the timer do not
        /// start another Connect meanwhile.
        /// </summary>
        private bool Connecting { get; set; }
        private List<MessageBase> Messages { get; set; }
        private System.Threading.Timer IntervalTimer { get; }
        private bool Connected { get; set; }
        /// <summary>
        /// Set by Ws_OnError; Connect clears it before connecting and reads it after the wait, so
        /// an error during the handshake counts as a failed connection.
        /// </summary>
        private bool Error { get; set; }
        /// <summary>
        /// Credentials used for prepay processing, kitchen printing and bill rendering, as opposed
        /// to the waiter's PIN from the request.
        /// </summary>
        private const string internalPin = "<INTERNAL_PIN>";

        internal PaymentSense(string url, string token, string api_version)
        {
            this.Messages = new List<MessageBase>();
            // Token and API version travel as query parameters in the socket URL.
            this.url = $"{url}?token={token}&api-version={api_version}";
            ws = new WebSocket(this.url);
            ws.OnOpen += Ws_OnOpen;
            ws.OnClose += Ws_OnClose;
            ws.OnError += Ws_OnError;
            ws.OnMessage += Ws_OnMessage;
            // Pings are raised as OnMessage events so Ws_OnMessage can log them and ping back.
            ws.EmitOnPing = true;
            ws.Ping();
            // First fires after ping_interval (30 seconds by default) and then every
            // ping_interval; Timer_callback does nothing unless connected and not connecting.
            this.IntervalTimer = new System.Threading.Timer(new TimerCallback(this.Timer_callback), null, Settings.Default.ping_interval, Settings.Default.ping_interval);
            this.Error = false;
        }

        /// <summary>
        /// Each read increments the shared counter, so successive reads give 1, 2, 3 and so on.
        /// </summary>
        private static int Id => ++_id;

        /// <summary>
        /// Returns whether the socket is open with no error after a fixed wait. On failure, if no
        /// retry loop is running, it starts one that calls Connect again every reconnect_interval
        /// (10 seconds by default) until a call succeeds or Close clears reconnect. Nested calls
        /// from the loop see reconnect already true and so start no second loop.
        /// </summary>
        internal bool Connect()
        {
            Connecting = true;
            try
            {
                Error = false;
                ws.Connect();
                // The two-second wait gives OnOpen or OnError time to fire before ReadyState and
                // Error are read.
                Thread.Sleep(TimeSpan.FromSeconds(2d));
                Connected = ws.ReadyState == WebSocketState.Open && !Error;
                if (!Connected && !reconnect)
                {
                    reconnect = true;
                    Task.Run(() =>
                    {
                        while (reconnect)
                        {
                            PluginContext.Log.Info("Trying to reconnect");
                            if (Connect())
                            {
                                PluginContext.Log.Info("Connected");
                                PluginContext.Log.Info("PaymentSense: Successfully connected to " + Settings.Default.server);
                                PluginContext.Operations.AddNotificationMessage("PaymentSense: Successfully connected to " + Settings.Default.server, "PaymentSense");
                                // Ending the loop also lets later connection losses show the "No
                                // connection" message again.
                                reconnect = false;
                                return;
                            }

                            PluginContext.Log.Info("Unable to conenct");
                            Thread.Sleep(Settings.Default.reconnect_interval);
                        }
                    });
                }
            }
            finally
            {
                // Cleared in finally so a throwing ws.Connect still lets later handlers and the
                // timer reconnect.
                Connecting = false;
            }

            return Connected;
        }

        internal void Close()
        {
            try
            {
                // Cleared before closing so the retry loop stops at its next check instead of
                // reopening the link.
                this.reconnect = false;
                ws.Close();
                this.IntervalTimer?.Dispose();
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
            }
        }

        /// <summary>
        /// Runs on a worker task for a tableLockRequest. Inside one continuous operation it resets
        /// the order's queue, tags the order with external data under the waiter's PIN and confirms
        /// the lock with the amount still due; if that throws, it sends an unconfirmed lock and
        /// stops. It then polls the queue once a second until lock_timeout (two minutes by default)
        /// has passed and the queue is empty. Afterwards it removes the queue and, if a transaction
        /// settled the order, pays it.
        /// </summary>
        private void Payment(string pin, Guid orderId, MessageBase data)
        {
            var pay_order = false;
            try
            {
                PluginContext.Operations.ExecuteContinuousOperation((operations) =>
                {
                    try
                    {
                        var order = operations.GetOrderById(orderId);
                        // Replacing the queue drops any messages left over from an earlier lock of
                        // the same order.
                        if (responses.ContainsKey(order.Id))
                        {
                            responses.TryRemove(order.Id, out _);
                        }

                        responses.TryAdd(order.Id, new ConcurrentQueue<MessageBase>());
                        var t = DateTime.Now;
                        try
                        {
                            operations.AuthenticateByPin(pin);
                            operations.AddOrderExternalData("ps", "ps", true, order, operations.AuthenticateByPin(pin));
                            {                           
                                // The amount is the unpaid balance in pence, truncated by the
                                // cast: ResultSum 25.50 minus ProcessedPaymentsSum 10.00 gives
                                // 15.50, sent as 1550.
                                Send(new TableLockResponse
                                {
                                    result = new TableLockResult
                                    {
                                        confirmed = true,
                                        amount = (int)((order.ResultSum - order.ProcessedPaymentsSum) * 100)
                                    }
                                }, data.id);
                            }
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error(e.ToString());
                            // Any failure in authentication or tagging is still answered under the
                            // terminal's request id, with confirmed false, so the terminal is not
                            // left waiting.
                            Send(new TableLockResponse
                            {
                                result = new TableLockResult
                                {
                                    confirmed = false,
                                    amount = (int)((order.ResultSum - order.ProcessedPaymentsSum) * 100)
                                }
                            }, data.id);
                            return;
                        }

                        // Past the timeout the loop keeps going while messages remain queued, so a
                        // message that arrived just before the deadline is still handled.
                        while (DateTime.Now.Subtract(t) < Settings.Default.lock_timeout || responses[order.Id].Count != 0)
                        {
                            if (responses[order.Id].Count != 0)
                            {
                                responses[orderId].TryDequeue(out var response);
                                if (response != null)
                                {
                                    PluginContext.Log.Info("We have message "
                                                           + response.method);
                                    switch (response.method)
                                    {
                                        case "transactionResponse":
                                            // pay_order is rewritten by each transactionResponse,
                                            // so the last one handled decides whether the order is
                                            // paid.
                                            this.Payment(response, operations, out pay_order);
                                    
                                            break;
                                        case "tableUnlockNotification":
                                            // Returning leaves the operation early; the queue
                                            // removal and the pay_order check below still run.
                                            return;
                                        case "posReceiptRequest":
                                            PrintBill(operations, order, response);
                                            break;
                                    }
                                }
                            }

                            Thread.Sleep(1000);
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                        operations.AddErrorMessage(e.Message, "PaymentSense");
                    }
                });
                // Removing the queue after the operation makes later messages for this order take
                // the inline path in Ws_OnMessage.
                if (responses.ContainsKey(orderId))
                {
                    responses.TryRemove(orderId, out _);
                }

                // The order is paid after the continuous operation has finished, through
                // PluginContext.Operations and the waiter's credentials.
                if (pay_order)
                {
                    PluginContext.Operations.PayOrder(
                      PluginContext.Operations.GetOrderById(orderId),
                      false, PluginContext.Operations.AuthenticateByPin(pin), null);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        /// <summary>
        /// Adds the terminal's payment to the order named by tableId and sets pay_order when the
        /// order is then settled. With amountBase null or zero nothing is added and pay_order stays
        /// false. Amounts arrive in pence and are divided by 100: amountPaid 1550 becomes 15.50.
        /// Gratuity is added afterwards as a donation.
        /// </summary>
        private void Payment(MessageBase data, IOperationService operations, out bool pay_order)
        {
            PluginContext.Log.Info("Adding payment");
            var amount = data.@params.amountBase ?? 0;
            var waiterid = data.@params.waiterId;
            pay_order = false;
            if (amount > 0)
            {

                // tableId has the form GetTables produces, "table (order number)": "12 (345)"
                // splits to "345)" and trims to "345". Without a parenthesis the whole string is
                // taken as the order number.
                var table = data.@params.tableId.Contains("(")
                    ? data.@params.tableId.Split('(')[1].TrimEnd(')')
                    : data.@params.tableId;

                // Unlike GetOrder, this lookup does not consult show_reserve_orders.
                var order = operations.GetOrders()
                    .FirstOrDefault(a => (a.Status == OrderStatus.NEW || a.Status == OrderStatus.BILL_PRINTED) &&
                          a.Number.ToString() == table);
                var payment_type = PaymentSenseHospitalityPlugin.PaymentType;
                // Without an active PaymentSense payment type nothing is added and pay_order stays
                // false.
                if(payment_type == null)
                {
                    operations.AddErrorMessage("Payment type not found", "Payment Sense");
                    return;
                }
                if(data.@params.payments != null && data.@params.payments.Count > 0)
                {
                    // Each listed payment other than UNKNOWN becomes its own external payment
                    // item; the item is added with the waiter's credentials and processed as a
                    // prepay with the internal ones. The order is fetched again for each call so
                    // every call sees its current state.
                    foreach(var payment in data.@params.payments.Where(a=>a.paymentMethod!="UNKNOWN"))
                    {
                        var paymentItem = operations.AddExternalPaymentItem((decimal)payment.amountPaid/100,
                           false, null, null, payment_type,operations.GetOrderById(order.Id),
                          operations.AuthenticateByPin(waiterid), null);
                        operations.ProcessPrepay(operations.GetOrderById(order.Id)
                            , paymentItem
                            , operations.AuthenticateByPin(internalPin), null, null);
                    }
                }
                else
                {
                    var paymentItem = operations.AddExternalPaymentItem((decimal)amount / 100,
                           false, null, null, payment_type, operations.GetOrderById(order.Id),
                          operations.AuthenticateByPin(waiterid), null);
                    operations.ProcessPrepay(operations.GetOrderById(order.Id)
                        , paymentItem
                        , operations.AuthenticateByPin(internalPin), null, null);
                }

                order = operations.GetOrderById(order.Id);
                // Settled means a zero total, or payments or processed payments exactly equal to
                // ResultSum; a sum above ResultSum does not match.
                if (order.ResultSum == decimal.Zero || order.Payments.Sum(a => a.Sum) == order.ResultSum ||
                    order.ProcessedPaymentsSum == order.ResultSum)
                {
                    try
                    {
                        // Unprinted cooking items are sent to print before the order is closed; a
                        // print failure is only logged and still lets pay_order be set.
                        if (order.Items.Any(a => a is IOrderCookingItem && !(a as IOrderCookingItem).PrintTime.HasValue))
                        {
                            operations.PrintOrderItems(operations.GetOrderById(order.Id), 
                                order.Items.Where(a=>!a.PrintTime.HasValue && a is IOrderCookingItem).Select(a=> a as IOrderCookingItem).ToList(),
                                operations.AuthenticateByPin(internalPin));
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }

                    pay_order = true;
                }

                // amountGratuity is in pence too: 250 becomes a 2.50 tip. It is handled after
                // pay_order is set, so a tip problem leaves the payment decision unchanged.
                if (data.@params.amountGratuity > 0)
                {
                    try
                    {
                        PluginContext.Log.Info("adding donation");
                        var tip = (decimal)data.@params.amountGratuity / 100;

                        // Logs every compatible donation type with its payment types, to help
                        // diagnose the tip setup.
                        foreach (var donationType in operations.GetDonationTypesCompatibleWith(order))
                        {
                            PluginContext.Log.Info(donationType.Name);
                            PluginContext.Log.Info("PaymentTypes: ");
                            foreach (var pt in donationType.PaymentTypes)
                            {
                                PluginContext.Log.Info(pt.Name);
                            }
                        }

                        // Takes the last compatible donation type that accepts a payment type
                        // named like the PaymentSense one.
                        var donationT = operations.GetDonationTypesCompatibleWith(order).LastOrDefault(dt => dt.PaymentTypes.Any(pt => pt.Name == payment_type.Name));
                        
                        if (donationT == null)
                        {
                            operations.AddWarningMessage("Tips are not configured. Please check settings. Payment processed in iiko without tips.",
                                "Payment Sense");

                            return;
                        }

                        var dtp = donationT.PaymentTypes.FirstOrDefault(x => x.Name == payment_type.Name);
                        if (dtp == null)
                        {
                            operations.AddWarningMessage(
                                "Tips are not configured. Please check settings. Payment processed in iiko without tips.",
                                "Payment Sense");
                        }
                        else
                        {
                            operations.AddDonation(order, donationT, dtp, null, true,
                                tip,
                                operations.AuthenticateByPin(waiterid), null);
                        }
                    }
                    catch (Exception e)
                    {
                        operations.AddErrorMessage(e.Message, "PaymentSense");
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Sends without waiting for a reply. The default -1 draws a fresh id from Id; any other
        /// value answers the server's request under that id. Null members are left out of the JSON,
        /// and exceptions are logged and rethrown to the caller.
        /// </summary>
        private void Send(MessageBase message, int message_id = -1)
        {
            this.Messages.Clear();
            try
            {
                if (message_id == -1)
                {
                    message_id = Id;
                }

                message.id = message_id;
                message.jsonrpc = "2.0";
                string s = JsonConvert.SerializeObject(message, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                PluginContext.Log.Info("Sending: " + s);
                this.ws.Send(s);
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                throw e;
            }
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            PluginContext.Log.Info("Connected");
        }

        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            // Pings are only answered when extra_log is on; otherwise a ping goes on to the text
            // check below and is dropped there.
            if (e.IsPing && Settings.Default.extra_log)
            {
                PluginContext.Log.Info("ping");
                ws.Ping();
                return;
            }

            if (!e.IsText)
            {
                return;
            }
            var data = JsonConvert.DeserializeObject<MessageBase>(e.Data);
            PluginContext.Log.Info("Answer: " + data.method + " (" + data.id + ")");
            // Error replies are logged and not dispatched.
            if (data.error != null)
            {
                PluginContext.Log.Info(data.error.message);
                return;
            }

            switch (data.method)
            {
                case "tableListRequest":
                    // When no cash register has an open cafe session, the terminal gets an empty
                    // table list.
                    if(PluginContext.Operations.GetCashRegisterInfos().Select(a=> PluginContext.Operations.TryGetCafeSessionByCashRegister(a)).Where(a => a != null).Count() == 0)
                    {
                        PluginContext.Log.Info("Cash Shift is closed on POS");
                        Send(new TableListAnswer
                        {
                            result = new TableListResult
                            {
                                tables = new List<string>()
                            }
                        }, data.id);

                        return;
                    }
                    try
                    {
                        // waiterId is the waiter's PIN; its credentials drive the waiter filter in
                        // GetTables. Any failure is answered with an empty list under the request
                        // id.
                        var pin = data.@params.waiterId;
                        var credentials = PluginContext.Operations.AuthenticateByPin(pin);
                        var tables = this.GetTables(credentials);
                        Send(new TableListAnswer
                        {
                            result = new TableListResult
                            {
                                tables = tables.ToList()
                            }
                        }, data.id);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        Send(new TableListAnswer
                        {
                            result = new TableListResult
                            {
                                tables =new List<string>()
                            }
                        }, data.id);
                    }
                    
                    break;
                case "tableLockRequest":
                    try
                    {
                        var table = data.@params.tableId.Contains("(")
                            ? data.@params.tableId.Split('(')[1].TrimEnd(')')
                            : data.@params.tableId;
                        string pin = data.@params.waiterId;
                        // An unknown order number gets a warning on the POS and an unconfirmed
                        // lock reply.
                        var order = GetOrder(table);
                        
                        if (order == null)
                        {
                            PluginContext.Operations.AddWarningMessage("Cannot find order " + table,
                                "PaymentSense");
                            Send(new TableLockResponse
                            {
                                result = new TableLockResult
                                {
                                    confirmed = false
                                }
                            }, data.id);
                            return;
                        }
                        // Payment runs on a worker task so this handler returns and can keep
                        // delivering follow-up messages into the order's queue while Payment waits
                        // on it.
                        Task.Run(() => this.Payment(pin, order.Id, data));
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }

                    break;
                // Follow-ups go to the lock loop's queue when one exists. Otherwise a
                // transactionResponse is processed here and pays the order if settled, a
                // posReceiptRequest prints the bill at once, and a tableUnlockNotification is
                // dropped.
                case "posReceiptRequest":
                case "transactionResponse":
                case "tableUnlockNotification":
                    string waiterid = data.@params.waiterId;
                    var t = data.@params.tableId.Contains("(")
                        ? data.@params.tableId.Split('(')[1].TrimEnd(')')
                        : data.@params.tableId;
                    var o = GetOrder(t);
                    if (o != null)
                    {
                        if (responses.TryGetValue(o.Id, out var queue))
                        {
                            queue.Enqueue(data);
                        }
                        else
                        {
                            if (data.method == "transactionResponse")
                            {
                                bool pay_order;
                                Payment(data, PluginContext.Operations, out pay_order);
                                if (pay_order)
                                {
                                    PluginContext.Operations.PayOrder(
                                        PluginContext.Operations.GetOrderById(o.Id),
                                        false, PluginContext.Operations.AuthenticateByPin(waiterid), null);
                                }
                            }
                            else if (data.method == "posReceiptRequest")
                            {
                                this.PrintBill(PluginContext.Operations, o, data);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The error message is shown only when no retry loop is running, so repeated failed
        /// attempts do not flood the POS. Setting Error makes a Connect in progress report failure.
        /// </summary>
        private void Ws_OnError(object sender, ErrorEventArgs e)
        {
            PluginContext.Log.Info(e.Exception.ToString());
            if (!reconnect)
            {
                PluginContext.Operations.AddErrorMessage("No connection to Paymentsense", "PaymentSense");
            }

            Error = true;
            if (!Connecting)
            {
                Connect();
            }
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            // An empty or blank reason ends handling with no reconnect; a null reason passes,
            // since the conditional then gives null rather than "".
            if (e.Reason?.Trim() == "") return;
            if (!reconnect)
            {
                PluginContext.Operations.AddErrorMessage("No connection to Paymentsense", "PaymentSense");
            }
            PluginContext.Log.Info(e.Reason);
            if (!Connecting)
            {
                Connect();
            }
        }

        /// <summary>
        /// Prints unprinted cooking items first, logging any failure, then renders the bill at
        /// line_length characters (40 by default). The text is split on CR and LF separately and
        /// empty pieces are dropped, so "\r\n" adds no blank line; blank lines of the bill are
        /// dropped too. Each remaining line goes back as a TEXT line under the request id.
        /// </summary>
        private void PrintBill(IOperationService operations, IOrder order, MessageBase res)
        {
            var lines = new List<Line>();
            try
            {

                if (order.Items.Any(a => a is IOrderCookingItem && !(a as IOrderCookingItem).PrintTime.HasValue))
                {
                    operations.PrintOrderItems(operations.GetOrderById(order.Id), 
                        order.Items.Where(a=>!a.PrintTime.HasValue && a is IOrderCookingItem).Select(a=> a as IOrderCookingItem).ToList(),
                        operations.AuthenticateByPin(internalPin));
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            foreach (var line in operations.BillOrder(order, Settings.Default.line_length, operations.AuthenticateByPin(internalPin))
                .Split(new[] { "\r", "\n" }, StringSplitOptions.None))
            {
                if (!string.IsNullOrEmpty(line))
                {
                    lines.Add(new Line
                    {
                        type = "TEXT",
                        value = line
                    });
                }
            }

            this.Send(new PosRecieptResponse
            {
                result = new PosRecieptResult
                {
                    receiptLines = lines
                }
            }, res.id);
        }

        /// <summary>
        /// Lists open orders, NEW or BILL_PRINTED with a positive total, with banquet orders only
        /// when show_reserve_orders is on. Each entry is "first table number (order number)", such
        /// as "12 (345)"; an order with no table gives " (345)". With filter_tables_by_waiter on
        /// and credentials given, only that waiter's orders are listed.
        /// </summary>
        private IEnumerable<string> GetTables(ICredentials credentials)
        {
            var orders = PluginContext.Operations.GetOrders(false, true)
                .Where(a => Settings.Default.show_reserve_orders || !a.IsBanquetOrder)
                .Where(a => a.Status == OrderStatus.NEW || a.Status == OrderStatus.BILL_PRINTED)
                .Where(a => a.ResultSum > decimal.Zero);
            if (this.filterTables && credentials != null)
            {
                var waiter = PluginContext.Operations.GetUser(credentials);
                return orders.Where(order => order.Waiter?.Id == waiter.Id)
                    .Select(order => $"{order.Tables?.FirstOrDefault()?.Number}" + " (" + order.Number + ")");
            }

            return orders.Select(order => $"{order.Tables?.FirstOrDefault()?.Number}" + " (" + order.Number + ")");
        }

        /// <summary>
        /// Matches the order number as text and returns the first NEW or BILL_PRINTED order, or
        /// null; unlike GetTables it accepts a zero total.
        /// </summary>
        private IOrder GetOrder(string table)
        {
            return PluginContext.Operations.GetOrders().Where(a => Settings.Default.show_reserve_orders || !a.IsBanquetOrder)
                .FirstOrDefault(a => (a.Status == OrderStatus.NEW || a.Status == OrderStatus.BILL_PRINTED)
                                     && a.Number.ToString() == table);
        }

        /// <summary>
        /// Pings only while connected and not connecting; a failed ping starts Connect, which may
        /// in turn start the retry loop.
        /// </summary>
        private void Timer_callback(object state)
        {
            if (!Connecting && Connected)
            {
                if (Settings.Default.extra_log)
                {
                    PluginContext.Log.Info("Send ping");
                }

                if (!ws.Ping())
                {
                    if (Settings.Default.extra_log)
                    {
                        PluginContext.Log.Info("Ping failed");
                    }

                    this.Connect();
                }
                if (Settings.Default.extra_log)
                {
                    PluginContext.Log.Info("Ping success");
                }
            }
        }
    }
}
