// Stand-in for the POS host: a plain in-memory POS behind PluginContext.Operations. It keeps
// users, one cash register with its shift, payment and donation types, orders with their
// payments and donations, and the messages and printed slips, where a test or the example
// can read them. It holds no licence: RegisterPaymentSystem always refuses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Security.Authentication;
using System.Text;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.StandIn
{
    public sealed class Pos : IOperationService, INotificationService, IReceiptPrinter, ICashRegisterInfo, ICafeSession
    {
        public List<User> Users { get; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DonationType> DonationTypes { get; } = new List<DonationType>();
        public List<Order> Orders { get; } = new List<Order>();
        public bool ShiftOpen { get; set; } = true;

        /// <summary>Error, warning and notification messages, in the order they came.</summary>
        public ConcurrentQueue<Message> Messages { get; } = new ConcurrentQueue<Message>();

        /// <summary>Printed slips and kitchen tickets, as text.</summary>
        public ConcurrentQueue<string> Printed { get; } = new ConcurrentQueue<string>();

        /// <summary>Plug-in menu buttons by caption.</summary>
        public Dictionary<string, Action<(IViewManager viewManager, IReceiptPrinter printer)>> Buttons { get; } = new Dictionary<string, Action<(IViewManager viewManager, IReceiptPrinter printer)>>();

        /// <summary>This stand-in never closes a cafe session.</summary>
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => Observable.Never<(IReceiptPrinter, IViewManager)>();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentReturnWithoutOrder, FiscalPaymentTypeGroup fiscalGroup)
        {
            throw new LicenseRestrictionException("No licence for payment system '" + paymentProcessor.PaymentSystemName + "' on this POS.");
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> onClick)
        {
            Buttons[caption] = onClick;
            return new Removal(() => Buttons.Remove(caption));
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemName)
        {
            return PaymentTypes.Where(type => type.IsActive && type.PaymentSystem == paymentSystemName).ToList();
        }

        public IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order)
        {
            return DonationTypes.ToList();
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            User user = Users.FirstOrDefault(u => u.Pin == pin);
            if (user == null)
            {
                throw new AuthenticationException("Unknown PIN.");
            }
            return new Credentials(user);
        }

        public IUser GetUser(ICredentials credentials) => ((Credentials)credentials).User;

        public IEnumerable<ICashRegisterInfo> GetCashRegisterInfos() => new[] { this };

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => ShiftOpen ? this : null;

        public IEnumerable<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false)
        {
            return Orders.Where(order => includeClosed || order.Status != OrderStatus.Closed).ToList();
        }

        public IOrder GetOrderById(Guid orderId) => Orders.FirstOrDefault(order => order.Id == orderId);

        public void ExecuteContinuousOperation(Action<IOperationService> operation) => operation(this);

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            Open(order).ExternalData[key] = value;
        }

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string comment, IPaymentType paymentType, IOrder order, ICredentials credentials, IPointOfSale pointOfSale)
        {
            var item = new PaymentItem { Sum = sum, PaymentType = paymentType.Name, IsProcessed = isProcessed };
            Open(order).PaymentItems.Enqueue(item);
            return item;
        }

        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IPointOfSale pointOfSale, IPaymentDataContext context)
        {
            Open(order);
            ((PaymentItem)paymentItem).IsProcessed = true;
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPointOfSale pointOfSale)
        {
            Order open = Open(order);
            if (open.ProcessedPaymentsSum < open.ResultSum)
            {
                throw new InvalidOperationException("Order " + open.Number + " is not fully paid.");
            }
            open.Status = OrderStatus.Closed;
        }

        public void AddDonation(IOrder order, IDonationType donationType, IPaymentType paymentType, string comment, bool isProcessedExternally, decimal sum, ICredentials credentials, IPointOfSale pointOfSale)
        {
            ((Order)order).Donations.Enqueue(new Donation { DonationType = donationType.Name, PaymentType = paymentType.Name, Sum = sum });
        }

        public void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials)
        {
            var ticket = new StringBuilder("Kitchen, order " + order.Number + ":");
            foreach (OrderItem item in items)
            {
                item.PrintTime = DateTime.Now;
                ticket.Append("\n  " + item.Amount + " x " + item.Name);
            }
            Printed.Enqueue(ticket.ToString());
        }

        public string BillOrder(IOrder order, int lineWidth, ICredentials credentials)
        {
            Order open = Open(order);
            var bill = new StringBuilder();
            Action<string, decimal?> line = (text, sum) =>
            {
                string amount = sum.HasValue ? " " + sum.Value.ToString("0.00") : "";
                int room = Math.Max(0, lineWidth - amount.Length);
                bill.Append((text.Length > room ? text.Substring(0, room) : text.PadRight(room)) + amount + "\n");
            };
            line("Order " + open.Number + ", table " + open.Table, null);
            foreach (OrderItem item in open.Items)
            {
                line(item.Amount + " x " + item.Name, item.Price * item.Amount);
            }
            line("Total", open.ResultSum);
            line("Paid", open.ProcessedPaymentsSum);
            line("Due", open.ResultSum - open.ProcessedPaymentsSum);
            if (open.Status == OrderStatus.NEW)
            {
                open.Status = OrderStatus.BILL_PRINTED;
            }
            return bill.ToString();
        }

        public void AddErrorMessage(string message, string source) => Messages.Enqueue(new Message("error", message, source));

        public void AddWarningMessage(string message, string source) => Messages.Enqueue(new Message("warning", message, source));

        public void AddNotificationMessage(string message, string source) => Messages.Enqueue(new Message("notification", message, source));

        public void Print(ReceiptSlip slip) => Printed.Enqueue(string.Join("\n", slip.Doc.Elements().Select(e => e.Value)));

        private static Order Open(IOrder order)
        {
            if (order.Status == OrderStatus.Closed)
            {
                throw new InvalidOperationException("Order " + order.Number + " is closed.");
            }
            return (Order)order;
        }

        private sealed class Credentials : ICredentials
        {
            internal Credentials(User user)
            {
                User = user;
            }

            internal User User { get; }
        }

        private sealed class Removal : IDisposable
        {
            private readonly Action remove;

            internal Removal(Action remove)
            {
                this.remove = remove;
            }

            public void Dispose() => remove();
        }
    }

    public sealed class Message
    {
        public Message(string kind, string text, string source)
        {
            Kind = kind;
            Text = text;
            Source = source;
        }

        public string Kind { get; }
        public string Text { get; }
        public string Source { get; }

        public override string ToString() => Kind + ": " + Text + " [" + Source + "]";
    }

    public sealed class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }

        /// <summary>The payment system that takes payments of this type, if any.</summary>
        public string PaymentSystem { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class DonationType : IDonationType
    {
        public string Name { get; set; }
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        IEnumerable<IPaymentType> IDonationType.PaymentTypes => PaymentTypes;
    }

    public class OrderItem : IOrderItem
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public DateTime? PrintTime { get; set; }
    }

    /// <summary>An item cooked in the kitchen: it is printed there before the order is paid.</summary>
    public sealed class CookingItem : OrderItem, IOrderCookingItem
    {
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public decimal Sum { get; set; }
        public string PaymentType { get; set; }
        public bool IsProcessed { get; set; }
    }

    public sealed class Donation
    {
        public string DonationType { get; set; }
        public string PaymentType { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class Order : IOrder, ITable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Table { get; set; }
        public User Waiter { get; set; }
        public bool IsBanquetOrder { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.NEW;
        public List<OrderItem> Items { get; } = new List<OrderItem>();
        public ConcurrentQueue<PaymentItem> PaymentItems { get; } = new ConcurrentQueue<PaymentItem>();
        public ConcurrentQueue<Donation> Donations { get; } = new ConcurrentQueue<Donation>();
        public ConcurrentDictionary<string, string> ExternalData { get; } = new ConcurrentDictionary<string, string>();

        public decimal ResultSum => Items.Sum(item => item.Price * item.Amount);
        public decimal ProcessedPaymentsSum => PaymentItems.Where(item => item.IsProcessed).Sum(item => item.Sum);

        IUser IOrder.Waiter => Waiter;
        IEnumerable<ITable> IOrder.Tables => new ITable[] { this };
        int ITable.Number => Table;
        IEnumerable<IOrderItem> IOrder.Items => Items;
        IEnumerable<IPaymentItem> IOrder.Payments => PaymentItems;
    }

    /// <summary>The POS log: every line goes to standard error.</summary>
    public sealed class ConsoleLog : ILog
    {
        public void Info(string message) => Console.Error.WriteLine("[info] " + message);
        public void Warn(string message) => Console.Error.WriteLine("[warn] " + message);
        public void Error(string message) => Console.Error.WriteLine("[error] " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
    }
}
