/*
 * Connects the host point-of-sale to a PaymentSense card-terminal server and adds end-of-day and
 * tip handling. The constructor registers the payment system, a plugins-menu button and a
 * cafe-session-closing handler, and makes sure a WPF Application exists. It then checks the server
 * and starts a ten-second timer. Both the button and the session-closing event run CloseSession,
 * which closes the configured terminal's session and can print the returned report. The timer
 * drains the shared static Donations queue into order tips once each order is closed. Dispose
 * undoes registration in reverse order and stops the UI thread only if this class started it. The
 * small classes at the end are shapes for server JSON replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.PaymentSensePlugin.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.PaymentSensePlugin
{
    [PluginLicenseModuleId(21024918)]
    public class PaymentSensePlugin : IFrontPlugin
    {
        /// <summary>
        /// Основной провайдер, регистрирует в iiko тип оплаты PaymentSense.
        /// </summary>
        private static readonly PaymentSensePaymentProcessor paymentSystem = new PaymentSensePaymentProcessor();

        /// <summary>
        /// Holds every registration handle in push order so Dispose can pop and release them
        /// last-in, first-out.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Pending tip amounts keyed by order id, shared by all instances and read on the timer's
        /// thread. An entry leaves only when its tip is added or fails with an error other than
        /// EntityAlreadyInUseException; otherwise it is retried on later ticks.
        /// </summary>
        public static Dictionary<Guid, decimal> Donations = new Dictionary<Guid, decimal>();

        /// <summary>
        /// Payment Type to use for donations
        /// </summary>
        public static IPaymentType PaymentType
        {
            // Asks the host on every read for the active payment types bound to this system's name
            // and returns the first. It returns null when none are active.
            get
            {
                if (paymentSystem != null)
                {
                    var pts = PluginContext.Operations.GetActivePaymentTypes(paymentSystem.PaymentSystemName);
                    return pts.FirstOrDefault();
                } else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Set only after a successful start, so it stays null when registration failed and Dispose
        /// skips it.
        /// </summary>
        public Timer IntervalTimer { get; set; }

        /// <summary>
        /// Set when this plugin started the UI thread's Application, the only one Dispose shuts down.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Stops the timer before releasing subscriptions, so no new tick starts while host
        /// registrations are being removed.
        /// </summary>
        public void Dispose()
        {
            IntervalTimer?.Dispose();

            // Subscriptions are disposed in reverse order of registration. paymentSystem is
            // pushed last, so it is disposed first.
            while(subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }

            // The host's own Application, or none when the start ended early, is left alone.
            if (ownsUiDispatcher)
            {
                ShutdownUiDispatcher();
            }
        }

        /// <summary>
        /// If registration throws, the plugin asks the host to shut down and returns early. The
        /// connection test, the paymentSystem push and the timer are then skipped, and Dispose only
        /// releases what was already pushed.
        /// </summary>
        public PaymentSensePlugin()
        {
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("PaymentSensePlugin Payment Type Initialization started.");

            try
            {
                //регистрируем новый тип оплаты
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem, true, default(FiscalPaymentTypeGroup)));

                // The menu callback's tuple carries the view manager first and the printer second,
                // matching CloseSession's parameter order.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Payment Sense", x => { CloseSession(x.Item1, x.Item2); }));

                // This notification's tuple carries the printer first, so the items are swapped to
                // fit CloseSession(vm, printer).
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(x => { CloseSession(x.Item2, x.Item1); }));
                
                InitializeUiDispatcher();
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}", paymentSystem.PaymentSystemKey, paymentSystem.PaymentSystemName, ex.Message);
                PluginContext.Shutdown("PaymentSense: Unable to initialize plugin");
                return;
            }
            catch(LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                PluginContext.Shutdown("PaymentSense: Unable to initialize plugin");
                return;
            }

            PluginContext.Log.InfoFormat("Print Receip Enabled: {0}", Settings.Default.print_receipt);
            // TestConnection catches all its own exceptions, so an unreachable server is only
            // reported and startup still goes on.
            TestConnection();

            subscriptions.Push(paymentSystem);

            // Queued tips are added once their orders are closed; the queue is checked every ten
            // seconds.
            IntervalTimer = new Timer(IntervalTimer_Elapsed, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Runs on a thread-pool thread. Orders that cannot be found or are not yet Closed stay
        /// queued untouched. Keys are gathered in success_keys and removed after the loop, because
        /// changing a Dictionary while enumerating it throws.
        /// </summary>
        private void IntervalTimer_Elapsed(object state)
        {
            try
            {
                if (Donations.Count == 0) return;

                List<Guid> success_keys = new List<Guid>();
                foreach (Guid orderId in Donations.Keys)
                {
                    
                    IOrder order = PluginContext.Operations.GetOrderById(orderId);

                    if (order == null) continue;

                    if (order.Status == OrderStatus.Closed)
                    {

                        try
                        {

                            // Takes the last compatible donation type that accepts any external
                            // payment kind. If none exists, Last throws, the generic catch below
                            // reports it, and the entry is dropped.
                            IDonationType donationType = PluginContext.Operations.GetDonationTypesCompatibleWith(order).Last(dt => dt.PaymentTypes.Any(pt=>pt.Kind == PaymentTypeKind.External));
                            // Picks the external payment type whose name matches this system's
                            // active type. If PaymentType is null, reading Name throws into the
                            // same catch.
                            IPaymentType paymentType = donationType.PaymentTypes.First(x=>x.Kind == PaymentTypeKind.External && x.Name == PaymentType.Name);

                            // Adds the queued amount to the closed order, acting as the user whose
                            // PIN is configured in tips_pin.
                            PluginContext.Operations.AddDonation(order, donationType, paymentType, null, true,
                                Donations[orderId],
                                PluginContext.Operations.AuthenticateByPin(Settings.Default.tips_pin),
                                null);
                            success_keys.Add(orderId);
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // Пропускаем
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is shown to staff with the order number and
                            // logged. The order is still marked for removal, so a broken tip is
                            // not retried every ten seconds.
                            PluginContext.Operations.AddErrorMessage("Не удалось добавить чаевые для заказа " + order.Number, "PS");
                            PluginContext.Log.Error(ex.ToString());
                            success_keys.Add(orderId);
                        }

                    }
                }

                foreach(Guid orderId in success_keys)
                {
                    Donations.Remove(orderId);
                }

            }
            catch(Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }

        /// <summary>
        /// Opens a short-lived client only to check reachability. A failed Connect throws into its
        /// own catch, so the error is logged and shown without reaching the caller. The finally
        /// closes the client on every path, including the early return.
        /// </summary>
        public void TestConnection()
        {
            PaymentSense ps = null;
            try
            {
                ps = new PaymentSense(Settings.Default.server, Settings.Default.token, Settings.Default.api_version);

                if (!ps.Connect())
                {
                    PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                    throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
                }

                PluginContext.Log.Info("PaymentSense: Successfully connected to " + Settings.Default.server);
                PluginContext.Operations.AddNotificationMessage("PaymentSense: Connected to server", "Payment Sense");
                // A reachable server with no configured terminal id gives a separate warning,
                // because CloseSession needs that id to pick a terminal.
                if (string.IsNullOrWhiteSpace(Settings.Default.terminal_id))
                {
                    PluginContext.Operations.AddErrorMessage("PaymentSense: PDQ ID is not specified", "Payment Sense");
                }
                return;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Unable to contact PaymentSense Server: Check URL.");
                PluginContext.Log.Error(exception.ToString());
                PluginContext.Operations.AddErrorMessage("Unable to contact PaymentSense Server: Check URL.", "Payment Sense");
                PluginContext.Log.Error("Server host is: " + Settings.Default.server);
            }
            finally
            {
                ps?.Close();
            }
        }
        /// <summary>
        /// Connects, lists the server's terminals and closes the session on the one whose tpi
        /// equals terminal_id. An empty list ends the method silently. A non-empty list without
        /// that id throws, and the catch shows the message. The client is closed in every case.
        /// </summary>
        public void CloseSession(IViewManager vm, IReceiptPrinter printer)
        {
            PaymentSense ps = null;
            try
            {

                ps = new PaymentSense(Settings.Default.server, Settings.Default.token, Settings.Default.api_version);
                if (!ps.Connect())
                {
                    PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                    throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
                }

                // we have to handle response messages somehow
                ps.OnMessageReceived += (a, e) => { };

                var terminalList = ps.GetTerminals().result;

                if (terminalList.Count > 0)
                {

                    var pdq = terminalList.FirstOrDefault(a => a.tpi == Settings.Default.terminal_id)?.tpi;

                    if (pdq == null)
                        throw new Exception(string.Format("Payment sense: Unable to connect to terminal {0}.", Settings.Default.terminal_id));

                    CloseSessionResult closeSession = ps.CloseSession(pdq);

                    // Printing needs both report lines from the server and print_receipt set to
                    // true. Its default is False.
                    if (closeSession?.result.reportLines != null && Settings.Default.print_receipt)
                    {

                        // Print Receipt
                        ReceiptSlip receiptSlip = new ReceiptSlip();
                        var doc = new System.Xml.Linq.XElement("doc");

                        // Report lines become receipt markup in order. A TEXT line becomes a
                        // left-aligned element. LINE_SEPARATOR_DOUBLE becomes a line element whose
                        // symbols attribute carries the value. TICKET_FEED becomes five newlines.
                        // Any other type is dropped.
                        foreach (var item in closeSession.result.reportLines)
                        {
                            if(item.type == "TEXT")
                            {
                                doc.Add(new System.Xml.Linq.XElement("left", item.value));
                            }

                            if (item.type == "LINE_SEPARATOR_DOUBLE")
                            {
                                doc.Add(new System.Xml.Linq.XElement("line", new System.Xml.Linq.XAttribute("symbols", item.value)));
                            }

                            if (item.type == "TICKET_FEED")
                            {
                                doc.Add(new System.Xml.Linq.XElement("left", "\n\n\n\n\n"));
                            }
                        }

                        receiptSlip.Doc = doc;
                        printer.Print(receiptSlip);
                    }


                }
            }
            catch (Exception exception)
            {
                PluginContext.Operations.AddErrorMessage(exception.Message, "Payment Sense");
                PluginContext.Log.Error(exception.ToString());
            }
            finally
            {
                ps?.Close();
            }
        }

        /// <summary>
        /// Returns at once when an Application already exists, leaving ownsUiDispatcher false so
        /// Dispose never shuts down the host's dispatcher.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            // В процессе инициализации плагина в клиенте может еще не быть WPF Application,
            // из-за этого создание окон будет проблемой (по крайней мере пока не создано первое).

            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // Explicit shutdown keeps the message loop alive with no windows open. Only
                    // InvokeShutdown in ShutdownUiDispatcher ends it.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, so the event fires into it
                    // once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;
                    app.Run();
                });

                // WPF requires a single-threaded apartment, and this must be set before Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Blocks the constructor until Run has raised Startup. After that
                // Application.Current is set, and other threads can marshal window creation
                // through its Dispatcher.
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        /// <summary>
        /// Ends the dispatcher loop so app.Run returns and the UI thread exits. Join then waits for
        /// that thread, so Dispose returns only after it has stopped.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }
    }

    /// <summary>
    /// One entry of the server's terminal list. CloseSession matches tpi against the terminal_id
    /// setting.
    /// </summary>
    public class Terminal
    {
        public string tpi { get; set; }
        public List<string> capabilities { get; set; }
        public string currency { get; set; }
        public string status { get; set; }
    }

    public class ReceiptLines
    {
        public List<MERCHANT> MERCHANT { get; set; }
        public List<CUSTOMER> CUSTOMER { get; set; }
    }

    public class Result
    {
        public int amountBase { get; set; }
        public int amountCashback { get; set; }
        public int amountGratuity { get; set; }
        public int amountTotal { get; set; }
        public string applicationId { get; set; }
        public string applicationLabel { get; set; }
        public string authCode { get; set; }
        public string cardSchemeName { get; set; }
        public string cardholderVerificationMethod { get; set; }
        public string currency { get; set; }
        public string dateOfExpiry { get; set; }
        public string dateOfStart { get; set; }
        public string paymentMethod { get; set; }
        public string primaryAccountNumber { get; set; }
        public string primaryAccountNumberSequence { get; set; }
        public ReceiptLines receiptLines { get; set; }
        public string transactionId { get; set; }
        public string transactionNumber { get; set; }
        public string transactionResult { get; set; }
        public string transactionTime { get; set; }
        public string transactionType { get; set; }
        public string tpi { get; set; }
    }

    /// <summary>
    /// Reply to GetTerminals. CloseSession reads result.Count directly, so it relies on the list
    /// being present.
    /// </summary>
    public class TerminalsResult : MessageBase
    {
        public List<Terminal> result { get; set; }
    }

    public class VerifyResult
    {
        public bool accepted { get; set; }
    }

    public class VerifyAnswer : MessageBase
    {
        public VerifyResult result { get; set; }
    }
}
