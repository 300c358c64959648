// Stand-in for the POS host's plug-in API (Brarovo.Front.Api): the types the plug-ins use, with
// only the members they call or implement. Parameters that the in-memory POS (StandIn/Pos.cs)
// does not model are accepted and left unused.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>What the host hands a plug-in: its operations, notifications and log.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static string ShutdownReason { get; private set; }

        /// <summary>Done by the host before it constructs the plug-ins.</summary>
        public static void Initialize(IOperationService operations, INotificationService notifications, ILog log)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            ShutdownReason = null;
        }

        /// <summary>The plug-in asks the host to unload it; the reason is kept.</summary>
        public static void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log.Warn("Plug-in shut down: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentReturnWithoutOrder, FiscalPaymentTypeGroup fiscalGroup);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> onClick);
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemName);
        IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order);
        ICredentials AuthenticateByPin(string pin);
        IUser GetUser(ICredentials credentials);
        IEnumerable<ICashRegisterInfo> GetCashRegisterInfos();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IEnumerable<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false);
        IOrder GetOrderById(Guid orderId);
        void ExecuteContinuousOperation(Action<IOperationService> operation);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string comment, IPaymentType paymentType, IOrder order, ICredentials credentials, IPointOfSale pointOfSale);
        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IPointOfSale pointOfSale, IPaymentDataContext context);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPointOfSale pointOfSale);
        void AddDonation(IOrder order, IDonationType donationType, IPaymentType paymentType, string comment, bool isProcessedExternally, decimal sum, ICredentials credentials, IPointOfSale pointOfSale);
        void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials);
        string BillOrder(IOrder order, int lineWidth, ICredentials credentials);
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
    }

    /// <summary>A payment system the POS calls to take, return and cancel payments.</summary>
    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }
}
