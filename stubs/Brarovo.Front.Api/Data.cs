// Stand-in for the POS host's plug-in API (Brarovo.Front.Api): data types, attributes,
// exceptions, extensions and UI, with only the members the plug-ins call.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>The licence module a plug-in needs; the POS checks it when the plug-in registers.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    /// <summary>An open shift (cafe session) on a cash register.</summary>
    public interface ICafeSession
    {
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        NEW,
        BILL_PRINTED,
        Closed
    }

    public interface IOrderItem
    {
        DateTime? PrintTime { get; }
    }

    /// <summary>An item that is cooked, so it goes to the kitchen printer.</summary>
    public interface IOrderCookingItem : IOrderItem
    {
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        bool IsBanquetOrder { get; }
        IUser Waiter { get; }
        IEnumerable<Organization.Sections.ITable> Tables { get; }
        IEnumerable<IOrderItem> Items { get; }
        IEnumerable<IPaymentItem> Payments { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        External,
        ExternalCard
    }

    public enum FiscalPaymentTypeGroup
    {
        Cash,
        Card
    }

    public interface IPaymentType
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        decimal Sum { get; }
    }

    public interface IDonationType
    {
        string Name { get; }
        IEnumerable<IPaymentType> PaymentTypes { get; }
    }

    /// <summary>Data a payment system keeps with a payment.</summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData(object data);
        void SetCustomData(object data);
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
    }

    /// <summary>What authenticating by PIN gives; operations are done with it.</summary>
    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool isRetryable) : base(message)
        {
            IsRetryable = isRetryable;
        }

        public bool IsRetryable { get; }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static void AddDonation(this IOperationService operations, IOrder order, IDonationType donationType, IPaymentType paymentType, string comment, bool isProcessedExternally, decimal sum, ICredentials credentials)
        {
            operations.AddDonation(order, donationType, paymentType, comment, isProcessedExternally, sum, credentials, null);
        }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        bool ShowYesNoPopup(string title, string message);
    }
}
