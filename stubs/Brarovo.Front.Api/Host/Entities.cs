// Stands in for the front's plug-in API: the in-memory host's entities behind the data interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.OperationContexts;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Host
{
    public partial class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        [JsonIgnore] public string Pin { get; set; }
        public bool IsSessionOpen { get; set; }
        public override string ToString() => Name;
    }

    public partial class Credentials : ICredentials
    {
        internal Credentials(User user) => User = user;
        public User User { get; }
    }

    public partial class Restaurant : IRestaurant, IPointOfSale, ITerminal, IPriceCategory, IOrderType, IRestaurantSection, IProductGroup
    {
        // One plain named entity serves the organisation's simple kinds.
        public Guid Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public partial class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ITerminal MainTerminal { get; set; }
        public IPriceCategory PriceCategory { get; set; }
    }

    public partial class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        [JsonIgnore] public IRestaurantSection Section { get; set; }
    }

    public partial class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        [JsonIgnore] public IProductGroup Parent { get; set; }
    }

    public partial class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public partial class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public List<PhoneDto> PhoneList { get; set; } = new List<PhoneDto>();
        IReadOnlyList<IPhone> IClient.Phones => PhoneList;
    }

    public partial class CafeSession : ICafeSession
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public IUser ResponsibleManager { get; set; }
    }

    public partial class Guest : IOrderGuestItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public partial class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; }
        public Guid GuestId { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Deleted ? 0 : Amount * Price + ModifiersCost;
        public IOrderItemComment Comment { get; set; }
        internal ProductItem Clone() => (ProductItem)MemberwiseClone();
    }

    public partial class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; }
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public decimal? MinSum { get; set; }
        public decimal? MaxSum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsExternal { get; set; }
        public string CustomData { get; set; }
        internal PaymentItem Clone() => (PaymentItem)MemberwiseClone();
    }

    /// <summary>
    /// A snapshot of an order: the host never changes a stored order, it stores a changed copy with
    /// the next revision.
    /// </summary>
    public partial class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public int Revision { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public IUser Cashier { get; set; }
        public IUser Waiter { get; set; }
        public IOrderType OrderType { get; set; }
        public List<ITable> TableList { get; set; } = new List<ITable>();
        public List<IOrderGuestItem> GuestList { get; set; } = new List<IOrderGuestItem>();
        public List<IOrderRootItem> ItemList { get; set; } = new List<IOrderRootItem>();
        public List<IPaymentItem> PaymentList { get; set; } = new List<IPaymentItem>();
        public List<IClient> ClientList { get; set; } = new List<IClient>();
        [JsonIgnore] public Dictionary<string, (string Value, bool IsPublic)> ExternalData { get; set; } = new Dictionary<string, (string, bool)>();

        IReadOnlyList<ITable> IOrder.Tables => TableList;
        // Handed out as the List itself: callers cast it back to List<IOrderGuestItem>.
        IReadOnlyList<IOrderGuestItem> IOrder.Guests => GuestList;
        IReadOnlyList<IOrderRootItem> IOrder.Items => ItemList;
        IReadOnlyList<IPaymentItem> IOrder.Payments => PaymentList;
        IReadOnlyList<IClient> IOrder.Clients => ClientList;
        public decimal FullSum => ItemList.Sum(i => i.Cost);
        public decimal ResultSum => FullSum - DiscountSum;

        internal Order Clone()
        {
            var copy = (Order)MemberwiseClone();
            copy.TableList = TableList.ToList();
            copy.GuestList = GuestList.ToList();
            copy.ItemList = ItemList.Select(i => (IOrderRootItem)((ProductItem)i).Clone()).ToList();
            copy.PaymentList = PaymentList.Select(p => (IPaymentItem)((PaymentItem)p).Clone()).ToList();
            copy.ClientList = ClientList.ToList();
            copy.ExternalData = new Dictionary<string, (string, bool)>(ExternalData);
            return copy;
        }

        public override string ToString() => $"Order #{Number} ({Status}, {FullSum:0.00})";
    }

    /// <summary>Names an entity that an edit session creates.</summary>
    public sealed partial class NewEntityStub : IOrderStub, IOrderGuestItemStub, IOrderProductItemStub, IPaymentItemStub, IClientStub
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public sealed class PrinterRef : IPrinterRef, IReceiptPrinter
    {
        public string Name { get; set; }
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        private string _data;
        public PaymentDataContext(string data = null) => _data = data;
        public string GetCustomData() => _data;
        public void SetCustomData(string data) => _data = data;
    }

    public sealed partial class NavigatingToPaymentScreenContext : INavigatingToPaymentScreenOperationContext
    {
        public bool Cancel { get; set; }
    }

    public sealed class MainScreen : IScreen { }

    public sealed class OrderEditScreen : IOrderEditScreen
    {
        public OrderEditScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }

    public sealed class PaymentScreen : IPaymentScreen
    {
        public PaymentScreen(IOrder order) => Order = order;
        public IOrder Order { get; }
    }
}
