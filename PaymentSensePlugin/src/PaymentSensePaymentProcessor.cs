/*
 * Carries out card payments and refunds on one configured card terminal through a connector built
 * from the plugin settings. Pay and ReturnPayment follow the same path: connect, check the
 * configured terminal ID, find that terminal in the server's list, run the transaction, optionally
 * print customer and merchant receipt lines, then test the result string. Pay also stores card
 * details from a successful sale and adds any gratuity to the order as a donation. The emergency,
 * silent and order-less entry points mostly delegate to these two, passing a null view manager or
 * context. Each call creates its own connector and closes it in a finally block, so no connection
 * is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.PaymentSensePlugin.Properties;
using Brarovo.Front.Api.UI;
using static Brarovo.Front.Api.PaymentSensePlugin.PaymentSensePlugin;

namespace Brarovo.Front.Api.PaymentSensePlugin
{
    /// <summary>
    /// Calls from another application domain reach this instance through a proxy because it derives
    /// from MarshalByRefObject.
    /// </summary>
    public sealed class PaymentSensePaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private const string paymentSystemKey = "PaymentSense";
        private const string paymentSystemName = "PaymentSense";
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Returning null gives the remoting proxy an infinite lease, so this object is not
        /// collected while a remote caller still holds it.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Nothing to release here: each Pay and ReturnPayment call creates its own connector and
        /// closes it in its own finally block.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Cancels by refunding the same sum on the terminal; ReturnPayment does not read the IDs,
        /// point of sale, cashier or context passed on here.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        public void OnPaymentAdded(Data.Orders.IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns normally when the sale succeeds (with or without tips) or when the cashier
        /// confirms a timed-out transaction; every other outcome leaves this method as a
        /// PaymentActionFailedException.
        /// </summary>
        public void Pay(decimal sum, Data.Orders.IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Declared outside the try so the finally block can close it; it stays null if the
            // constructor throws.
            PaymentSense paymentSenseConnector = null;
            try
            {
                paymentSenseConnector = new PaymentSense(Settings.Default.server, Settings.Default.token, Settings.Default.api_version);

                // The null-conditional makes the result nullable, so only an explicit false from
                // Connect counts as a failed connection.
                if (paymentSenseConnector?.Connect() == false)
                {
                    PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                    throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
                }

                // Checked after connecting, so a missing terminal ID is reported only once the
                // server has answered.
                if(string.IsNullOrWhiteSpace(Settings.Default.terminal_id))
                {
                    throw new PaymentActionFailedException("PaymentSense: PDQ ID is not specified", false);
                }

                if (viewManager != null)
                {
                    // Forwards connector status messages to the progress bar; silent calls pass no
                    // view manager and so get no messages.
                    paymentSenseConnector.OnMessageReceived += (a, e) => { viewManager.ChangeProgressBarMessage(e); };
                }

                List<Terminal> terminals = paymentSenseConnector.GetTerminals().result;

                // An empty list is reported apart from a wrong ID, since then there is no terminal
                // to use at all.
                if (terminals.Count == 0)
                {
                    throw new PaymentActionFailedException("PaymentSense: No terminals available, please check cables are connected, restart the card machine, if the problem persists, please contact support.", false);
                }

                if (terminals.Count > 0)
                {
                    // Picks the terminal whose tpi equals the configured ID by exact,
                    // case-sensitive string comparison; with no match tpi is null, which covers
                    // both a wrong ID and a terminal absent from the list.
                    string tpi = terminals.FirstOrDefault(a => a.tpi == Settings.Default.terminal_id)?.tpi;
                    if (tpi == null)
                    {
                        throw new PaymentActionFailedException(string.Format("Payment sense: PDQ with ID {0} is incorrect or PDQ is offline.", Settings.Default.terminal_id), false);
                    }

                    var paymentResult = paymentSenseConnector.Payment(tpi, sum);

                    // A server-side error stops the payment before any receipt is printed or
                    // result tested; its message, or "Payment error" when it has none, becomes the
                    // exception text.
                    if(paymentResult?.error != null)
                    {
                        throw new PaymentActionFailedException($"{paymentResult.error.message ?? "Payment error"}", false);
                    }

                    // Check if terminal requested cheque to be printed
                    if (paymentResult?.result.receiptLines != null && Settings.Default.print_receipt)
                    {
                        // One slip object is reused: the customer copy is printed before the
                        // merchant copy, each built from its own doc element.
                        ReceiptSlip slip = new ReceiptSlip();
                        XElement doc = new XElement("doc");
                        if (paymentResult.result.receiptLines.CUSTOMER != null)
                        {
                            foreach (var line in paymentResult.result.receiptLines.CUSTOMER)
                            {
                                // Line types map to printer markup: TEXT becomes a left element,
                                // LINE_SEPARATOR_DOUBLE a line element whose symbols attribute is
                                // the line value, TICKET_FEED a left element of five newlines; any
                                // other type is dropped.
                                if (line.type == "TEXT")
                                {
                                    doc.Add(new XElement("left", line.value));
                               }
                                if (line.type == "LINE_SEPARATOR_DOUBLE")
                                {
                                    doc.Add(new XElement("line", new XAttribute("symbols", line.value)));
                                }
                                if (line.type == "TICKET_FEED")
                                {
                                    doc.Add(new XElement("left", "\n\n\n\n\n"));
                                }
                            }
                            slip.Doc = doc;
                            printer.Print(slip);
                        }

                        if (paymentResult.result.receiptLines.MERCHANT != null)
                        {
                            // A fresh doc so merchant lines are not appended to the customer copy
                            // already printed.
                            doc = new XElement("doc");
                            foreach (var line in paymentResult.result.receiptLines.MERCHANT)
                            {
                                if (line.type == "TEXT")
                                {
                                    doc.Add(new XElement("left", line.value));
                                }
                                if (line.type == "LINE_SEPARATOR_DOUBLE")
                                {
                                    doc.Add(new XElement("line", new XAttribute("symbols", line.value)));
                                }
                                if (line.type == "TICKET_FEED")
                                {
                                    doc.Add(new XElement("left", "\n\n\n\n\n"));
                                }


                            }
                            slip.Doc = doc;
                            printer.Print(slip);
                        }
                    }

                    // Only the exact string SUCCESSFUL counts as a taken payment; a missing result
                    // or any other value goes to the else branch.
                    if (paymentResult?.result?.transactionResult == "SUCCESSFUL")
                    {
                        PluginContext.Log.Info("Successful");

                        // lastFour keeps the last four characters of the account number, so a
                        // 16-character number ending in 3456 yields 3456, while a number shorter
                        // than four characters is kept whole instead of reaching Substring with a
                        // negative start.
                        context.SetRollbackData(new AuthData
                        {
                            authCode = paymentResult?.result.authCode,
                            bin = "",
                            lastFour = paymentResult.result.primaryAccountNumber.Length < 4 ? paymentResult.result.primaryAccountNumber : paymentResult.result.primaryAccountNumber.Substring(paymentResult.result.primaryAccountNumber.Length - 4),
                            method = paymentResult.result.paymentMethod,
                            scheme = paymentResult.result.cardSchemeName
                        }); //for rollback

                        // Built as a separate object with the same values, so rollback and custom
                        // data do not share one instance.
                        context.SetCustomData(new AuthData
                        {
                            authCode = paymentResult?.result.authCode,
                            bin = "",
                            lastFour = paymentResult.result.primaryAccountNumber.Length < 4 ? paymentResult.result.primaryAccountNumber : paymentResult.result.primaryAccountNumber.Substring(paymentResult.result.primaryAccountNumber.Length - 4),
                            method = paymentResult.result.paymentMethod,
                            scheme = paymentResult.result.cardSchemeName
                        });

                        // Tips are handled only after the card details are stored, so an early
                        // return below still leaves a completed payment, just without tips.
                        if (paymentResult.result.amountGratuity > 0)
                        {
                            // Divides the gratuity by 100, so a value of 250 becomes a tip of
                            // 2.50.
                            decimal tips = ((decimal)paymentResult.result.amountGratuity / 100);

                            // Among the donation types allowed for this order, takes the last one
                            // offering an external-card payment type whose name equals the
                            // plugin's PaymentType name.
                            var suitableDonationType = operationService.GetDonationTypesCompatibleWith(order).LastOrDefault(dt => dt.PaymentTypes.Any(pt => pt.Kind == PaymentTypeKind.ExternalCard && pt.Name == PaymentType.Name));

                            if (suitableDonationType == null)
                            {
                                // A warning instead of an exception, because the card sale has
                                // already succeeded and the order keeps it without a tip.
                                PluginContext.Operations.AddWarningMessage("Tips are not configured. Please check settings. Payment processed in iiko without tips.", "Payment Sense");
                                return;
                            }

                            // Within the chosen donation type, takes the first payment type that
                            // passes the same test.
                            var donationPaymentType = suitableDonationType.PaymentTypes.FirstOrDefault(x => x.Kind == PaymentTypeKind.ExternalCard && x.Name == PaymentType.Name);

                            if(donationPaymentType == null)
                            {
                                PluginContext.Operations.AddWarningMessage("Tips are not configured. Please check settings. Payment processed in iiko without tips.", "Payment Sense");
                                return;
                            }

                            // The tip is added as a donation authenticated with the tips_pin
                            // setting. The card payment itself is already taken at this point, so a
                            // tip that cannot be added is reported and does not fail the payment.
                            try
                            {
                                operationService.AddDonation(order, suitableDonationType, donationPaymentType, null, true, tips, operationService.AuthenticateByPin(Settings.Default.tips_pin));
                            }
                            catch (Exception ex)
                            {
                                // The full exception goes to the log while the cashier sees only
                                // its message.
                                PluginContext.Log.Error(ex.ToString());
                                PluginContext.Operations.AddWarningMessage($"Tips were not added: {ex.Message} Payment processed without tips.", "Payment Sense");
                            }
                        }

                    }
                    else
                    {
                        // A timed-out result gets a cashier prompt only in an interactive call
                        // with the manual_payment setting on; a Yes answer returns normally with
                        // no card data stored, while No, a silent call or any other result falls
                        // through to the exception.
                        if (paymentResult?.result?.transactionResult == "TIMED_OUT")
                        {
                            if (viewManager != null)
                            {
                                if (Settings.Default.manual_payment)
                                {
                                    if (viewManager.ShowYesNoPopup("Timed out", "Communication with PDQ has failed and payment may or may not have been taken. Please manually check if the transaction was successfull on the PDQ."))
                                    {
                                        PluginContext.Log.Info("Transaction closed manually");
                                        return;
                                    }
                                }
                            }
                        }

                        // The result string itself becomes the message, or Error when the response
                        // carries no result.
                        throw new PaymentActionFailedException($"{paymentResult?.result?.transactionResult ?? "Error"}", false);
                    }
                }
            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                if (ex.Response != null)
                {
                    // Reads the server's error body into the log; the exception thrown below
                    // leaves the try statement directly, because sibling catch clauses do not
                    // handle exceptions raised inside a catch, so it is not logged a second time.
                    var stream = ex.Response.GetResponseStream();
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var res = reader.ReadToEnd();
                            PluginContext.Log.Info(res);
                            PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                            throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
                        }
                    }
                }
                // With no response, or a response with no stream, it fails all the same.
                PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Rethrown unchanged after logging so the checks above keep their cashier-facing
                // messages.
                throw;
            }
            catch (ArgumentException)
            {
                // An ArgumentException is reported with the same connection message, without
                // logging.
                throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Any other failure passes only its message to the cashier, with the full
                // exception in the log.
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                // Runs on every exit, including the early returns for unconfigured tips and a
                // manually closed timeout; nothing is closed when the constructor failed and the
                // connector is still null.
                paymentSenseConnector?.Close();
            }
        }

        /// <summary>
        /// Refunds sum on the configured terminal by the same steps as Pay, but stores no card
        /// data, adds no tips, offers no timeout prompt and never reads context, orderId,
        /// paymentTypeId, transactionId, pos or cashier.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PaymentSense paymentSenseConnector = null;
            try
            {
                paymentSenseConnector = new PaymentSense(Settings.Default.server, Settings.Default.token, Settings.Default.api_version);

                if (paymentSenseConnector?.Connect() == false)
                {
                    PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                    throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
                }

                if(string.IsNullOrWhiteSpace(Settings.Default.terminal_id))
                {
                    throw new PaymentActionFailedException("PaymentSense: PDQ ID is not specified", false);
                }

                if (viewManager != null)
                {
                    paymentSenseConnector.OnMessageReceived += (a, e) => { viewManager.ChangeProgressBarMessage(e); };
                }

                List<Terminal> terminals = paymentSenseConnector.GetTerminals().result;

                if (terminals.Count == 0)
                {
                    throw new PaymentActionFailedException("PaymentSense: No terminals available, please check cables are connected, restart the card machine, if the problem persists, please contact support", false);
                }

                if (terminals.Count > 0)
                {
                    string tpi = terminals.FirstOrDefault(a => a.tpi == Settings.Default.terminal_id)?.tpi;
                    if (tpi == null)
                    {
                        throw new PaymentActionFailedException(string.Format("Payment sense: PDQ with ID {0} is incorrect or PDQ is offline.", Settings.Default.terminal_id), false);
                    }

                    PaymentResult refundResult = paymentSenseConnector.Refund(tpi, sum);

                    // A server-side error ends the refund before any receipt is printed.
                    if (refundResult.error != null)
                    {
                        throw new PaymentActionFailedException($"{refundResult.error.message}", false);
                    }

                    // Check if terminal requested cheque to be printed
                    if (refundResult?.result.receiptLines != null && Settings.Default.print_receipt)
                    {
                        ReceiptSlip slip = new ReceiptSlip();
                        XElement doc = new XElement("doc");
                        if (refundResult.result.receiptLines.CUSTOMER != null)
                        {
                            foreach (var line in refundResult.result.receiptLines.CUSTOMER)
                            {
                                // Refund receipts print only TEXT lines; separators and feeds are
                                // dropped.
                                if (line.type == "TEXT")
                                {
                                    doc.Add(new XElement("left", line.value));
                                }
                            }
                            slip.Doc = doc;
                            printer.Print(slip);
                        }

                        if (refundResult.result.receiptLines.MERCHANT != null)
                        {
                            doc = new XElement("doc");
                            foreach (var line in refundResult.result.receiptLines.MERCHANT)
                            {
                                if (line.type == "TEXT")
                                {
                                    doc.Add(new XElement("left", line.value));
                                }
                            }
                            slip.Doc = doc;
                            printer.Print(slip);
                        }
                    }


                    // Only SUCCESSFUL completes the refund; any other value, TIMED_OUT included,
                    // throws with that value as the message.
                    if (refundResult?.result?.transactionResult == "SUCCESSFUL")
                    {
                        PluginContext.Log.Info("Successful");
                    }
                    else
                    {
                        throw new PaymentActionFailedException($"{refundResult?.result?.transactionResult ?? "Error"}", false);
                    }
                   
                }
            }
            catch (WebException ex)
            {
                // Handled as in Pay: the server's body is logged, then the cashier gets one
                // connection message.
                PluginContext.Log.Error(ex.ToString());
                if (ex.Response != null)
                {
                    var stream = ex.Response.GetResponseStream();
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var res = reader.ReadToEnd();
                            PluginContext.Log.Info(res);
                            PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                            throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
                        }
                    }
                }
                // With no response, or a response with no stream, it fails all the same.
                PluginContext.Log.ErrorFormat("Unable to contact PaymentSense Server: Check URL: {0}", Settings.Default.server);
                throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (ArgumentException)
            {
                throw new PaymentActionFailedException("Unable to contact PaymentSense Server: Check URL.", false);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                // Closes the connector on every exit where it was created.
                paymentSenseConnector?.Close();
            }
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("EmergencyCancelPaymentSilently");
            // Passes a null view manager, so the refund runs with no progress messages.
            this.EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Reports that silent payment is possible for any sum, order and payment type, without
            // checking the terminal or settings.
            PluginContext.Log.Info("Checking CanPaySilently");
            return true;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Uses a new transaction ID and a null context; ReturnPayment reads neither, so the
            // refund runs as it does for an order.
            this.ReturnPayment(sum, orderId, paymentTypeId, Guid.NewGuid(), pointOfSale, cashier, printer, viewManager, null);
        }

        public void PaySilently(decimal sum, Data.Orders.IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // order must not be null since its Id is logged first; PluginContext.Operations is
            // passed as the operation service used for tips, and the null view manager makes a
            // timed-out result throw instead of prompting.
            PluginContext.Log.Info($"PaySilently {order.Id}");
            this.Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Silent refunds are rejected outright with NotSupportedException.
            throw new NotSupportedException();
        }

        public void OnPaymentDeleting(Data.Orders.IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
