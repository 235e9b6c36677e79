// Stands in for the front's plug-in API: the data the front shows to plug-ins (read-only snapshots).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated, Removed }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public partial interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsSessionOpen { get; }
    }

    /// <summary>Proof that a user was authenticated; edits are submitted under it.</summary>
    public partial interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public partial interface IRestaurant
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
        ITerminal MainTerminal { get; }
        IPriceCategory PriceCategory { get; }
    }

    public partial interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface IPriceCategory
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public partial interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        IRestaurantSection Section { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public partial interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        decimal Price { get; }
        IProductGroup Parent { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public class PhoneDto : IPhone
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
        string IPhone.Value => PhoneValue;
    }

    /// <summary>A guest of the restaurant's guest base.</summary>
    public partial interface IClient : IClientStub
    {
        string Name { get; }
        string CardNumber { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public partial interface ICafeSession
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser ResponsibleManager { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External }

    public enum PaymentStatus { New, Processed, Cancelled }

    public partial interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        /// <summary>Key of the plug-in payment system that serves this type (External only).</summary>
        string PaymentSystemKey { get; }
    }

    public partial interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsExternal { get; }
        string CustomData { get; }
    }

    /// <summary>Data a payment system keeps with a payment between its calls.</summary>
    public interface IPaymentDataContext
    {
        string GetCustomData();
        void SetCustomData(string data);
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public partial interface IOrder : IOrderStub
    {
        int Number { get; }
        /// <summary>Grows with each change the front applies; edits of an older snapshot are refused.</summary>
        int Revision { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IClient> Clients { get; }
        /// <summary>Sum of the items before discounts.</summary>
        decimal FullSum { get; }
        /// <summary>Sum to pay.</summary>
        decimal ResultSum { get; }
    }

    public partial interface IOrderGuestItem : IOrderGuestItemStub
    {
        string Name { get; }
    }

    public partial interface IOrderRootItem : IOrderItemStub
    {
        Guid GuestId { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
    }

    public partial interface IOrderProductItem : IOrderRootItem, IOrderProductItemStub
    {
        IProduct Product { get; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    /// <summary>A plug-in's additions to an order's bill.</summary>
    public class BillCheque
    {
        public XElement BeforeHeader { get; set; }
        public XElement AfterHeader { get; set; }
        public XElement BeforeFooter { get; set; }
        public XElement AfterFooter { get; set; }
    }

    /// <summary>A plug-in's additions to an order's cash cheque.</summary>
    public class CashCheque
    {
        public XElement BeforeCheque { get; set; }
        public XElement AfterCheque { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    /// <summary>A document in the front's printing markup (doc, center, line, qrcode, pagecut, split...).</summary>
    public class Document
    {
        public XElement Markup { get; set; }
    }

    public interface IPrinterRef
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderEditScreen : IScreen
    {
        IOrder Order { get; }
    }

    public interface IPaymentScreen : IScreen
    {
        IOrder Order { get; }
    }
}
