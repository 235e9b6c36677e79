// Stands in for the front's plug-in API: the orders members WaiterServer (009) calls (items with
// courses, statuses and modifiers, guests, combos, discounts, kitchen orders, printing and cooking),
// with the in-memory host's behaviour behind them: edits land in the orders on SubmitChanges.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Host;

namespace Brarovo.Front.Api.Editors.Stubs
{
    public interface IOrderRootItemStub : IOrderItemStub { }
    public interface IOrderCookingItemStub : IOrderRootItemStub { }
    public interface IOrderCompoundItemStub : IOrderCookingItemStub { }
    public interface IOrderCompoundItemComponentStub : IEntityStub { }
    public interface IOrderModifierItemStub : IEntityStub { }
    public interface IOrderComboStub : IEntityStub { }
    public interface INewOrderStub : IOrderStub { }
    public interface INewOrderGuestItemStub : IOrderGuestItemStub { }
    public interface INewOrderCookingItemStub : IOrderCookingItemStub { }
    public interface INewOrderProductItemStub : IOrderProductItemStub, INewOrderCookingItemStub { }
    public interface INewOrderCompoundItemStub : IOrderCompoundItemStub { }
    public interface INewOrderCompoundItemComponentStub : IOrderCompoundItemComponentStub { }
    public interface INewOrderModifierItemStub : IOrderModifierItemStub { }
    public interface INewOrderComboStub : IOrderComboStub { }
}

namespace Brarovo.Front.Api.Data.Orders
{
    /// <summary>Kitchen state of an item; printed states follow NotPrinted.</summary>
    public enum OrderItemStatus { NotPrinted, Printed, CookingStarted, Ready, Served }

    public enum DeliveryStatus { Unconfirmed, New, Waiting, OnWay, Delivered, Closed, Cancelled }

    public partial interface IOrder
    {
        /// <summary>Name of a tab (bar bill); null for other orders.</summary>
        string TabName { get; }
        string Comment { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IOrderCombo> Combos { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReserve Reserve { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        string ClientName { get; }
        string Phone { get; }
        IUser DeliveryOperator { get; }
        IUser Courier { get; }
        DateTime? ActualDeliverTime { get; }
        DateTime? ConfirmTime { get; }
        DateTime? CookingFinishTime { get; }
        DateTime? ExpectedDeliverTime { get; }
        DateTime? SendTime { get; }
        DeliveryStatus DeliveryStatus { get; }
    }

    public partial interface IOrderRootItem : IOrderRootItemStub
    {
        IOrderGuestItem Guest { get; }
        OrderItemStatus Status { get; }
        /// <summary>The user who added the item.</summary>
        IUser Waiter { get; }
        bool Deleted { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem, IOrderCookingItemStub
    {
        OrderItemCourse Course { get; }
        IOrderItemComment Comment { get; }
        IProductSize Size { get; }
        decimal ResultSum { get; }
        DateTime? PrintTime { get; }
        DateTime? CookingStartTime { get; }
        DateTime? CookingFinishTime { get; }
        DateTime? ServeTime { get; }
        TimeSpan CookingTime { get; }
    }

    public partial interface IOrderProductItem : IOrderCookingItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        decimal? OpenPrice { get; }
        /// <summary>The marking code scanned for the item, or null.</summary>
        string CommodityMark { get; }
    }

    public interface IOrderModifierItem : IOrderModifierItemStub
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        /// <summary>Whole amount of the modifier: per parent unit times the parent's amount, unless independent.</summary>
        decimal Amount { get; }
        bool AmountIndependentOfParentAmount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderCompoundItemComponentStub
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem, IOrderCompoundItemStub
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    /// <summary>A timed service (billiards and the like).</summary>
    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        bool IsStarted { get; }
    }

    public interface IOrderCombo : IOrderComboStub
    {
        string Name { get; }
        int Amount { get; }
        decimal Price { get; }
        Guid SourceActionId { get; }
        Guid GuestId { get; }
        /// <summary>Combo group id -> order item id.</summary>
        IReadOnlyDictionary<Guid, Guid> OrderRootItemsByGroups { get; }
    }

    public interface IDiscountItem
    {
        Guid Id { get; }
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface IDiscountCard
    {
        string CardNumber { get; }
        IDiscountType DiscountType { get; }
    }

    /// <summary>Why printed items are deleted, and who bears the write-off.</summary>
    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType, IUser user, bool toCafe, bool toWaiter)
        {
            RemovalType = removalType;
            User = user;
            ToCafe = toCafe;
            ToWaiter = toWaiter;
        }

        public IRemovalType RemovalType { get; }
        public IUser User { get; }
        public bool ToCafe { get; }
        public bool ToWaiter { get; }

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType, null, false, false);
        public static WriteoffOptions WriteoffToCafe(IRemovalType removalType) => new WriteoffOptions(removalType, null, true, false);
        public static WriteoffOptions WriteoffToWaiter(IRemovalType removalType) => new WriteoffOptions(removalType, null, false, true);
        public static WriteoffOptions WriteoffToUser(IRemovalType removalType, IUser user) => new WriteoffOptions(removalType, user, false, false);
    }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus { Idle, Processing1, Ready, Served }

    /// <summary>What the kitchen cooks of a front order.</summary>
    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }

    public interface IKitchenOrderItem
    {
        Guid Id { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    }

    public partial interface IKitchenOrderModifierItem : IKitchenOrderItem
    {
        IProduct Product { get; }
        /// <summary>Cooked apart from its dish (its readiness is told apart).</summary>
        bool IsSeparate { get; }
        TimeSpan CookingTime { get; }
        DateTime? Processing1BeginTime { get; }
        DateTime? ProcessingCompleteTime { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderItem
    {
        IProduct Product { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
    }

    public interface IKitchenOrderComponent
    {
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
    }

    public interface IKitchenOrderCompoundItem : IKitchenOrderItem
    {
        IKitchenOrderComponent PrimaryComponent { get; }
        IKitchenOrderComponent SecondaryComponent { get; }
        IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public partial interface ITerminalsGroup
    {
        /// <summary>The table fast food orders are made on.</summary>
        ITable DefaultTable { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IEmail
    {
        string Value { get; }
    }

    public partial interface IClient
    {
        string Surname { get; }
        string Comment { get; }
        IReadOnlyList<IEmail> Emails { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum CheckSplitRequiredResult { NotRequired, SplitRequired, SplitImpossible }

    public sealed class SplitOrderCheckResult
    {
        public SplitOrderCheckResult(CheckSplitRequiredResult result) => CheckSplitRequiredResult = result;
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
    }

    public partial interface IPaymentType
    {
        bool PrintCheque { get; }
        bool FiscalizeAsDiscount { get; }
    }

    public partial interface IPaymentItem
    {
        bool IsPrepay { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public static class ProductTemplateExtensions
    {
        public static IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(this IProductTemplate template, IPriceCategory priceCategory) =>
            PluginContext.Operations.GetSplittableGroupModifiers(template, priceCategory);

        public static IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers(this IProductTemplate template, IPriceCategory priceCategory) =>
            PluginContext.Operations.GetSplittableSimpleModifiers(template, priceCategory);
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>The edit breaks one of the front's rules.</summary>
    public class ConstraintViolationException : FrontApiException
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public enum PrinterSelectionMode { SelectFromAllPrinters }
}

namespace Brarovo.Front.Api
{
    public partial interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
    }

    public partial interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool addSections, bool fetchDeleted);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IReadOnlyList<IProduct> GetAllProducts();
        IProductGroup GetProductGroupById(Guid id);
        IProductSize GetProductSizeById(Guid id);
        IRemovalType GetRemovalTypeById(Guid id);
        IPaymentType GetPaymentTypeById(Guid id);
        /// <summary>Whether the order's items go to more than one cash register (then it is split before payment).</summary>
        SplitOrderCheckResult NeedToSplitOrderBeforePayment(IOrder order);
        /// <summary>Moves the items of each other cash register to a new order; fires OrderSplittedByCashRegisters.</summary>
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        IOrderType GetOrderTypeById(Guid id);
        IOrderType TryGetOrderTypeById(Guid id);
        ITable GetTableById(Guid id);
        IClient GetClientById(Guid id);
        IClient TryGetClientById(Guid id);
        IDiscountType GetDiscountTypeById(Guid id);
        IDiscountCard SearchDiscountCardByNumber(string cardNumber);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        /// <summary>Groups of mixed items (served together), each in its order.</summary>
        IReadOnlyList<IReadOnlyList<IOrderCookingItem>> GetOrderItemProductGroups(IOrder order);
        void AddErrorMessage(string message, string title);

        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void PrintBillCheque(IOrder order, ICredentials credentials, PrinterSelectionMode printerSelectionMode);
        void CancelBill(IOrder order, ICredentials credentials);
        void StartProductsCooking(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void StartCourseCooking(IOrder order, OrderItemCourse course, ICredentials credentials);
        void StopService(IOrder order, IOrderServiceItem service, ICredentials credentials);
        void DeleteOrder(IOrder order, ICredentials credentials);
        void MarkOrderAsTab(string tabName, IOrder order, ICredentials credentials);
        void MarkOrderAsAdditional(IOrder order, IOrder parentOrder, ICredentials credentials);
        void BindReserveToOrder(IReserve reserve, IOrder order, ICredentials credentials);
    }
}

namespace Brarovo.Front.Api.Editors
{
    public partial interface IEditSession
    {
        INewOrderStub CreateOrder(IReadOnlyList<ITable> tables);
        INewOrderStub ActivateReserve(IReserve reserve);
        INewOrderGuestItemStub AddOrderGuest(Guid id, string name, IOrderStub order);
        void DeleteOrderGuest(IOrderStub order, IOrderGuestItem guest);
        void RenameOrderGuest(Guid guestId, string name, IOrderStub order);
        void ChangeOrderWaiter(IOrderStub order, IUser waiter);
        void ChangeOrderTables(IOrderStub order, IReadOnlyList<ITable> tables);
        void SetOrderType(IOrderType orderType, IOrderStub order);
        void MarkOrderAsTab(string tabName, IOrderStub order);
        void ChangeOrderComment(string comment, IOrderStub order);
        void ChangeOrderOriginName(string originName, IOrderStub order);
        void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order);
        void ChangeReserveGuestsCount(int guestsCount, IReserve reserve);

        INewOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course);
        INewOrderCompoundItemStub AddOrderCompoundItem(Guid id, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course);
        INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid id, IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem);
        INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, IProduct modifier, IProductGroup group, IOrderStub order, IOrderProductItemStub item);
        INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, IProduct modifier, IProductGroup group, IOrderStub order, IOrderCompoundItemStub item);
        INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, IProduct modifier, IProductGroup group, IOrderStub order, IOrderCompoundItemComponentStub component);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderProductItem item, IOrderModifierItem modifier);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItem item, IOrderModifierItem modifier);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItemComponent component, IOrderModifierItem modifier);
        void DeleteOrderModifierItem(IOrderStub order, IOrderProductItem item, IOrderModifierItem modifier);
        void DeleteOrderModifierItem(IOrderStub order, IOrderCompoundItem item, IOrderModifierItem modifier);
        void DeleteOrderModifierItem(IOrderStub order, IOrderCompoundItemComponent component, IOrderModifierItem modifier);

        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order);
        void ChangeOrderCookingItemCourse(OrderItemCourse course, IOrderCookingItemStub item, IOrderStub order);
        void ChangeOrderCookingItemSize(IProductSize size, IOrderCookingItemStub item, IOrderStub order);
        void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item);
        void DeleteOrderItemComment(IOrderStub order, IOrderCookingItemStub item);
        void SetOpenPrice(decimal price, IOrderProductItemStub item, IOrderStub order);
        void ChangeOrderItemMarkingCode(string markingCode, IOrderStub order, IOrderProductItemStub item);
        void ServeOrderCookingItem(IOrderCookingItem item, IOrderStub order);
        void UnserveOrderCookingItem(IOrderCookingItem item, IOrderStub order);
        void GroupOrderCookingItems(IReadOnlyList<IOrderCookingItem> items, IOrderStub order);
        INewOrderCookingItemStub SplitOrderCookingItem(decimal amount, IOrderStub order, IOrderCookingItemStub item);
        void MoveOrderItemToAnotherGuest(IOrderRootItemStub item, IOrderGuestItemStub guest, IOrderStub order);
        void MoveOrderItemToAnotherOrder(IOrderRootItemStub item, IOrder sourceOrder, IOrderGuestItemStub targetGuest, IOrderStub targetOrder);
        void DeleteOrderItem(IOrderStub order, IOrderRootItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrderStub order, IReadOnlyList<IOrderRootItem> items);

        INewOrderComboStub AddOrderCombo(Guid id, string name, int amount, decimal price, Guid sourceActionId, Guid programId, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items, IOrderStub order, IOrderGuestItemStub guest, IProductSize size);
        INewOrderComboStub UpdateOrderComboItems(Guid id, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items, IOrderStub order);
        void ChangeComboAmount(int amount, IOrderComboStub combo, IOrderStub order);
        void DeleteOrderCombo(IOrderCombo combo, IOrderStub order);

        IPaymentItemStub AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order);
        void AddDiscount(IDiscountType discountType, IOrderStub order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
        void AddDiscountByCardNumber(string cardNumber, IOrderStub order, IDiscountCard discountCard);
        void DeleteDiscount(IDiscountItem discount, IOrderStub order);
    }
}

namespace Brarovo.Front.Api.Host
{
    public sealed class OrderItemComment : IOrderItemComment
    {
        public OrderItemComment(string comment) => Comment = comment;
        public string Comment { get; }
        public override string ToString() => Comment;
    }

    public partial class ProductItem : IOrderProductItem
    {
        /// <summary>The order revision the item belongs to (set when the host stores the order).</summary>
        internal Order Owner { get; set; }
        public IOrderGuestItem Guest => Owner?.GuestList.FirstOrDefault(g => g.Id == GuestId);
        public OrderItemStatus Status { get; set; }
        public IUser Waiter { get; set; }
        public bool Deleted { get; set; }
        public OrderItemCourse Course { get; set; }
        public IProductSize Size { get; set; }
        public decimal ResultSum => Cost;
        public DateTime? PrintTime { get; set; }
        public DateTime? CookingStartTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public DateTime? ServeTime { get; set; }
        public TimeSpan CookingTime { get; set; }
        public decimal? OpenPrice { get; set; }
        public string CommodityMark { get; set; }
        /// <summary>Mixed items share a group id (served together).</summary>
        public Guid? MixGroupId { get; set; }
        /// <summary>Replaced, never changed in place: a stored revision shares it with its copy.</summary>
        public List<ModifierItem> ModifierList { get; set; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => ModifierList;
        public decimal ModifiersCost => ModifierList.Sum(m => m.Cost);
    }

    public sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public IProductGroup ProductGroup { get; set; }
        public decimal Amount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Amount * Price;
        public decimal ResultSum => Cost;
        public bool Deleted { get; set; }
        /// <summary>When the kitchen finished a modifier cooked separately.</summary>
        public DateTime? CookingFinishTime { get; set; }
        internal ModifierItem Clone() => (ModifierItem)MemberwiseClone();
    }

    public sealed class OrderCombo : IOrderCombo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Amount { get; set; }
        public decimal Price { get; set; }
        public Guid SourceActionId { get; set; }
        public Guid GuestId { get; set; }
        public Dictionary<Guid, Guid> Items { get; set; } = new Dictionary<Guid, Guid>();
        public IReadOnlyDictionary<Guid, Guid> OrderRootItemsByGroups => Items;
        internal OrderCombo Clone() => new OrderCombo { Id = Id, Name = Name, Amount = Amount, Price = Price, SourceActionId = SourceActionId, GuestId = GuestId, Items = new Dictionary<Guid, Guid>(Items) };
    }

    public sealed class DiscountItem : IDiscountItem, IAppliedDiscountItem
    {
        public Guid Id { get; set; }
        public IDiscountType DiscountType { get; set; }
        /// <summary>The sum of a flexible sum discount.</summary>
        public decimal? FlexibleSum { get; set; }
        public string CardNumber { get; set; }
        IDiscountItem IAppliedDiscountItem.Discount => this;
        public decimal DiscountSum { get; set; }
    }

    public sealed class DiscountCard : IDiscountCard
    {
        public string CardNumber { get; set; }
        public IDiscountType DiscountType { get; set; }
    }

    public sealed partial class KitchenModifier : IKitchenOrderModifierItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public bool IsSeparate { get; set; }
        public TimeSpan CookingTime { get; set; }
        public DateTime? Processing1BeginTime { get; set; }
        public DateTime? ProcessingCompleteTime { get; set; }
    }

    public sealed class KitchenProductItem : IKitchenOrderProductItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public List<KitchenModifier> ModifierList { get; set; } = new List<KitchenModifier>();
        public IReadOnlyList<IKitchenOrderModifierItem> Modifiers => ModifierList;
    }

    /// <summary>A snapshot like <see cref="Order"/>: the host stores a changed copy.</summary>
    public sealed class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; }
        public Guid BaseOrderId { get; set; }
        public List<KitchenProductItem> ItemList { get; set; } = new List<KitchenProductItem>();
        public IReadOnlyList<IKitchenOrderItem> Items => ItemList;
    }

    public partial class Order
    {
        public string TabName { get; set; }
        public string Comment { get; set; }
        public string OriginName { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public Guid? ParentOrderId { get; set; }
        public Guid? ReserveId { get; set; }
        // The lists below are replaced, never changed in place: a stored revision shares them with its copy.
        public List<OrderCombo> ComboList { get; set; } = new List<OrderCombo>();
        public List<DiscountItem> DiscountList { get; set; } = new List<DiscountItem>();
        internal InMemoryHost Host { get; set; }

        public IReadOnlyList<Guid> CustomerIds => ClientList.Select(c => c.Id).ToList();
        public IReadOnlyList<IOrderCombo> Combos => ComboList;
        public IReadOnlyList<IDiscountItem> Discounts => DiscountList;
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => DiscountList;
        public IReserve Reserve => ReserveId == null ? null : Host?.Operations.GetReserveById(ReserveId.Value);
        public decimal DiscountSum => DiscountList.Sum(d => d.DiscountSum);

        /// <summary>The order's first guest; an order gets its first guest with its first item.</summary>
        internal IOrderGuestItem FirstGuest()
        {
            if (GuestList.Count == 0) GuestList.Add(new Guest { Id = Guid.NewGuid(), Name = "Guest 1" });
            return GuestList[0];
        }

        /// <summary>Called when the host stores this revision: binds the items and counts the discounts.</summary>
        internal void Attach(InMemoryHost host, IUser user)
        {
            Host = host;
            foreach (var item in ItemList.OfType<ProductItem>())
            {
                item.Owner = this;
                if (item.Waiter == null) item.Waiter = user;
            }
            var full = FullSum;
            DiscountList = DiscountList.Select(d => new DiscountItem
            {
                Id = d.Id, DiscountType = d.DiscountType, FlexibleSum = d.FlexibleSum, CardNumber = d.CardNumber,
                DiscountSum = Math.Min(full, d.FlexibleSum ?? Math.Round(full * d.DiscountType.Percent / 100m, 2))
            }).ToList();
        }
    }

    public sealed partial class NewEntityStub : INewOrderStub, INewOrderGuestItemStub, INewOrderProductItemStub, INewOrderCompoundItemStub,
        INewOrderCompoundItemComponentStub, INewOrderModifierItemStub, INewOrderComboStub
    {
        public NewEntityStub() { }
        public NewEntityStub(Guid id) => Id = id;
    }

    public partial class InMemoryHost
    {
        internal readonly Dictionary<Guid, KitchenOrder> KitchenOrders = new Dictionary<Guid, KitchenOrder>();


        /// <summary>The discount cards of the data file: card number -> discount type id.</summary>
        internal IReadOnlyList<IDiscountCard> DiscountCards =>
            (Data["discountCards"] ?? new Newtonsoft.Json.Linq.JArray()).Select(c => new DiscountCard
            {
                CardNumber = (string)c["cardNumber"],
                DiscountType = Operations.GetDiscountTypeById((Guid)c["discountTypeId"])
            }).ToList();

        /// <summary>Module id of the other plug-ins the in-memory front can run beside the one under test.</summary>
        public const int CardOnEntryModuleId = 9001, MarkingModuleId = 9002;

        /// <summary>
        /// Runs the card-on-entry plug-in beside the plug-ins: its CardOnEntry.FindOrder operation takes (card, department
        /// id) and answers the id of the newest open order of the guest with that card (Guid.Empty when none).
        /// </summary>
        public IDisposable InstallCardOnEntryPlugin()
        {
            return AsPlugin(CardOnEntryModuleId, () => new[]
            {
                Operations.RegisterExternalOperation<(string uuid, Guid departmentId), Guid>("CardOnEntry", "FindOrder", call =>
                {
                    if (call.request.departmentId != Restaurant.DepartmentId)
                        throw new InvalidOperationException($"Department {call.request.departmentId} is not this restaurant's");
                    Client client;
                    lock (Sync) client = Clients.FirstOrDefault(c => c.CardNumber == call.request.uuid);
                    return client == null ? Guid.Empty : Operations.GetOrders()
                        .Where(o => o.Status == OrderStatus.New && o.Clients.Any(c => c.Id == client.Id))
                        .OrderByDescending(o => o.OpenTime).Select(o => o.Id).FirstOrDefault();
                })
            });
        }

        /// <summary>
        /// Runs the marking plug-in beside the plug-ins, in its WaiterToOMV mode (WaiterToOMV answers true): a product
        /// marked by its nomenclature code is marked; MarkingOperations.OnlineCheck ({"productId","markingCode"} JSON)
        /// allows a code of the DataMatrix form (01 + 14-digit GTIN + 21 + serial) that no item carries yet, answering
        /// {"ReqId","CodeCheckStatus"} (0 = allowed); SetOrderItemMarkingCode writes the code on the front's item.
        /// </summary>
        public IDisposable InstallMarkingPlugin()
        {
            bool IsMarked(Guid productId) => Products.FirstOrDefault(p => p.Id == productId)?.OuterEconomicActivityNomenclatureCode?.IsMarked ?? false;
            return AsPlugin(MarkingModuleId, () =>
            {
                var registrations = new[]
                {
                    // Its WaiterToOMV mode: the front keeps the marks, the plug-in checks and writes them.
                    Operations.RegisterExternalOperation<bool, bool>("WaiterToOMV", "WaiterToOMV", call => true),
                    Operations.RegisterExternalOperation<Guid, bool>("MarkingOperations", "IsProductMarked", call => IsMarked(call.request)),
                    Operations.RegisterExternalOperation<(Guid orderId, Guid itemId), string>("MarkingOperations", "GetOrderItemMarkingCode", call =>
                        Operations.GetOrderById(call.request.orderId).Items.OfType<IOrderProductItem>().FirstOrDefault(i => i.Id == call.request.itemId)?.CommodityMark),
                    Operations.RegisterExternalOperation<(Guid orderId, Guid itemId, string markingCode, string productId), bool>("MarkingOperations", "SetOrderItemMarkingCode", call =>
                    {
                        // The plug-in writes the code on the front's item.
                        var order = Operations.GetOrderById(call.request.orderId);
                        var session = new EditSession(this);
                        session.ChangeOrderItemMarkingCode(call.request.markingCode, order, new NewEntityStub(call.request.itemId));
                        FrontOperations.SubmitChanges(session, new Credentials(Users.First()));
                        return true;
                    }),
                    Operations.RegisterExternalOperation<string, string>("MarkingOperations", "OnlineCheck", call =>
                    {
                        var input = Newtonsoft.Json.Linq.JObject.Parse(call.request);
                        var code = (string)input["markingCode"] ?? "";
                        var used = Operations.GetOrders().SelectMany(o => o.Items).OfType<IOrderProductItem>().Any(i => i.CommodityMark == code);
                        var allowed = IsMarked((Guid)input["productId"]) && !used
                            && System.Text.RegularExpressions.Regex.IsMatch(code, "^01[0-9]{14}21.+");
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new { ReqId = Guid.NewGuid().ToString(), CodeCheckStatus = allowed ? 0 : 1 });
                    })
                };
                return registrations;
            });
        }

        /// <summary>
        /// The kitchen finishes cooking the order's item: it becomes Ready (the kitchen order too). Given the id of a
        /// modifier that the data marks as cooked separately, the kitchen finishes that modifier on its own.
        /// </summary>
        public IOrder CookItem(Guid orderId, Guid itemId)
        {
            var order = Operations.GetOrderById(orderId);
            var dish = order.Items.OfType<ProductItem>().FirstOrDefault(i => i.ModifierList.Any(m => m.Id == itemId));
            var session = new EditSession(this);
            session.Add(order, o => EditSession.ChangeItem(o, dish?.Id ?? itemId, i =>
            {
                if (i.Status < OrderItemStatus.Printed) throw new InvalidOperationException($"Item {i.Id} is not sent to the kitchen");
                if (dish != null)
                {
                    var modifier = i.ModifierList.First(m => m.Id == itemId).Clone();
                    if (!(modifier.Product is Product p && p.CookedSeparately)) throw new InvalidOperationException($"Modifier {modifier.Product.Name} is cooked with its dish");
                    modifier.CookingFinishTime = DateTime.Now;
                    i.ModifierList = i.ModifierList.Select(m => m.Id == itemId ? modifier : m).ToList();
                    return;
                }
                i.CookingStartTime = i.CookingStartTime ?? DateTime.Now;
                i.CookingFinishTime = DateTime.Now;
                i.Status = OrderItemStatus.Ready;
            }));
            return FrontOperations.SubmitChanges(session, new Credentials(Users.First())).Get(order);
        }

        /// <summary>Keeps the order's kitchen order in step with its printed items; fires KitchenOrderChanged.</summary>
        internal void UpdateKitchenOrder(Order order)
        {
            KitchenOrder changed;
            EntityEventType eventType;
            lock (Sync)
            {
                var printed = order.ItemList.OfType<ProductItem>().Where(i => i.Status >= OrderItemStatus.Printed && !i.Deleted).ToList();
                KitchenOrders.TryGetValue(order.Id, out var old);
                if (old == null && printed.Count == 0) return;
                KitchenOrderItemProcessingStatus Status(OrderItemStatus s) =>
                    s == OrderItemStatus.Served ? KitchenOrderItemProcessingStatus.Served
                    : s == OrderItemStatus.Ready ? KitchenOrderItemProcessingStatus.Ready
                    : s == OrderItemStatus.CookingStarted ? KitchenOrderItemProcessingStatus.Processing1
                    : KitchenOrderItemProcessingStatus.Idle;
                changed = new KitchenOrder
                {
                    Id = old?.Id ?? Guid.NewGuid(),
                    BaseOrderId = order.Id,
                    ItemList = printed.Select(i => new KitchenProductItem
                    {
                        Id = i.Id,
                        Product = i.Product,
                        ProcessingStatus = Status(i.Status),
                        ModifierList = i.ModifierList.Select(m =>
                        {
                            // A modifier cooked separately is ready when the kitchen finishes it; the others go with their dish.
                            var product = m.Product as Product;
                            var separate = product?.CookedSeparately == true;
                            return new KitchenModifier
                            {
                                Id = m.Id, Product = m.Product, IsSeparate = separate, CookingTime = product?.CookingTime ?? TimeSpan.Zero,
                                ProcessingStatus = m.CookingFinishTime != null ? KitchenOrderItemProcessingStatus.Ready
                                    : Status(separate && i.Status > OrderItemStatus.CookingStarted ? OrderItemStatus.CookingStarted : i.Status),
                                Processing1BeginTime = i.CookingStartTime, ProcessingCompleteTime = separate ? m.CookingFinishTime : i.CookingFinishTime
                            };
                        }).ToList()
                    }).ToList()
                };
                eventType = old == null ? EntityEventType.Created : order.Status == OrderStatus.Deleted ? EntityEventType.Removed : EntityEventType.Updated;
                KitchenOrders[order.Id] = changed;
            }
            Notifications.KitchenOrderChanged.Fire(new EntityChangedEventArgs<IKitchenOrder>(eventType, changed));
        }
    }

    public partial class NotificationService
    {
        public Notification<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; } = new Notification<EntityChangedEventArgs<IKitchenOrder>>();
        IObservable<EntityChangedEventArgs<IKitchenOrder>> INotificationService.KitchenOrderChanged => KitchenOrderChanged;
    }

    public partial class TerminalsGroup
    {
        public ITable DefaultTable => Host.Tables.First();
        internal InMemoryHost Host { get; set; }
    }

    public partial class PaymentType
    {
        public bool PrintCheque { get; set; } = true;
        public bool FiscalizeAsDiscount { get; set; }
    }

    public sealed class Email : IEmail
    {
        public string Value { get; set; }
    }

    public partial class Client
    {
        public string Surname { get; set; }
        public string Comment { get; set; }
        public List<Email> EmailList { get; set; } = new List<Email>();
        IReadOnlyList<IEmail> IClient.Emails => EmailList;
    }

    public partial class PaymentItem
    {
        public bool IsPrepay { get; set; }
    }

    public partial class OperationService
    {
        public IReadOnlyList<IOrder> GetOrders(bool addSections, bool fetchDeleted) => GetOrders(fetchDeleted);
        public string TryGetOrderExternalDataByKey(IOrder order, string key) => order.TryGetOrderExternalDataByKey(key);
        public IReadOnlyList<IProduct> GetAllProducts() => _host.Products;
        public IProductGroup GetProductGroupById(Guid id) => _host.Products.Select(p => p.Parent).FirstOrDefault(g => g?.Id == id) ?? throw new EntityNotFoundException($"Product group {id} not found");
        public IProductSize GetProductSizeById(Guid id) => _host.Scales.SelectMany(s => s.Sizes).FirstOrDefault(s => s.Id == id) ?? throw new EntityNotFoundException($"Product size {id} not found");
        public IRemovalType GetRemovalTypeById(Guid id) => _host.RemovalTypes.FirstOrDefault(r => r.Id == id) ?? throw new EntityNotFoundException($"Removal type {id} not found");
        public IPaymentType GetPaymentTypeById(Guid id) => _host.PaymentTypes.FirstOrDefault(t => t.Id == id) ?? throw new EntityNotFoundException($"Payment type {id} not found");

        // The in-memory front has one cash register: its orders never need a split.
        public SplitOrderCheckResult NeedToSplitOrderBeforePayment(IOrder order) => new SplitOrderCheckResult(CheckSplitRequiredResult.NotRequired);

        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            _host.Notifications.OrderSplittedByCashRegisters.Fire((GetOrderById(order.Id), new Guid[0], GetUser(credentials)));
            return new[] { GetOrderById(order.Id) };
        }

        public IOrderType GetOrderTypeById(Guid id) => TryGetOrderTypeById(id) ?? throw new EntityNotFoundException($"Order type {id} not found");
        public IOrderType TryGetOrderTypeById(Guid id) => _host.OrderTypes.FirstOrDefault(t => t.Id == id);
        public ITable GetTableById(Guid id) => _host.Tables.FirstOrDefault(t => t.Id == id) ?? throw new EntityNotFoundException($"Table {id} not found");
        public IClient GetClientById(Guid id) => _host.GetClient(id);
        public IClient TryGetClientById(Guid id)
        {
            lock (_host.Sync) return _host.Clients.FirstOrDefault(c => c.Id == id);
        }

        public IDiscountType GetDiscountTypeById(Guid id) => GetDiscountTypes().FirstOrDefault(t => t.Id == id) ?? throw new EntityNotFoundException($"Discount type {id} not found");
        public IDiscountCard SearchDiscountCardByNumber(string cardNumber) => _host.DiscountCards.FirstOrDefault(c => c.CardNumber == cardNumber);

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (_host.Sync) return _host.KitchenOrders.Values.ToList();
        }

        public IReadOnlyList<IReadOnlyList<IOrderCookingItem>> GetOrderItemProductGroups(IOrder order) =>
            order.Items.OfType<ProductItem>().Where(i => i.MixGroupId != null).GroupBy(i => i.MixGroupId)
                .Select(g => (IReadOnlyList<IOrderCookingItem>)g.ToList<IOrderCookingItem>()).ToList();

        public void AddErrorMessage(string message, string title) => _host.Show("Error", title, message);

        private void Submit(IOrder order, ICredentials credentials, Action<Order> apply)
        {
            var session = new EditSession(_host);
            session.Add(order, apply);
            SubmitChanges(session, credentials);
        }

        private static void ForItems(Order o, IEnumerable<Guid> ids, Action<ProductItem> change)
        {
            foreach (var id in ids.ToList()) EditSession.ChangeItem(o, id, change);
        }

        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials)
        {
            Submit(order, credentials, o => ForItems(o, items.Select(i => i.Id), i =>
            {
                if (i.Status != OrderItemStatus.NotPrinted) return;
                i.Status = OrderItemStatus.Printed;
                i.PrintTime = DateTime.Now;
            }));
            _host.PrintText("Kitchen printer", string.Join(Environment.NewLine, items.Select(i => $"#{order.Number} {(i as IOrderProductItem)?.Product.Name} x {i.Amount:0.###}")) + Environment.NewLine);
        }

        // Printed from the API (no view manager): the bill, its plug-in additions and OrderBillCancelled are in Payments.cs.
        public void PrintBillCheque(IOrder order, ICredentials credentials, PrinterSelectionMode printerSelectionMode) => PrintBill(order, credentials, null);

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            Submit(order, credentials, o =>
            {
                if (o.Status != OrderStatus.Bill) throw new InvalidOperationException($"Order {o.Number} has no bill");
                o.Status = OrderStatus.New;
            });
            _host.Notifications.OrderBillCancelled.Fire((GetOrderById(order.Id), GetUser(credentials)));
        }

        public void StartProductsCooking(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials) =>
            Submit(order, credentials, o => ForItems(o, items.Select(i => i.Id), StartCooking));

        public void StartCourseCooking(IOrder order, OrderItemCourse course, ICredentials credentials) =>
            Submit(order, credentials, o => ForItems(o, o.ItemList.OfType<ProductItem>().Where(i => i.Course == course).Select(i => i.Id), StartCooking));

        private static void StartCooking(ProductItem item)
        {
            if (item.Status >= OrderItemStatus.CookingStarted) return;
            item.PrintTime = item.PrintTime ?? DateTime.Now;
            item.CookingStartTime = DateTime.Now;
            item.Status = OrderItemStatus.CookingStarted;
        }

        public void StopService(IOrder order, IOrderServiceItem service, ICredentials credentials) =>
            throw new EntityNotFoundException($"Service {service.Id} is not in order {order.Number}: the in-memory front sells no services");

        public void DeleteOrder(IOrder order, ICredentials credentials) =>
            Submit(order, credentials, o =>
            {
                if (o.ItemList.OfType<ProductItem>().Any(i => i.Status != OrderItemStatus.NotPrinted && !i.Deleted))
                    throw new InvalidOperationException($"Order {o.Number} has printed items");
                o.Status = OrderStatus.Deleted;
                o.CloseTime = DateTime.Now;
            });

        public void MarkOrderAsTab(string tabName, IOrder order, ICredentials credentials) => Submit(order, credentials, o => o.TabName = tabName);

        public void MarkOrderAsAdditional(IOrder order, IOrder parentOrder, ICredentials credentials) =>
            Submit(order, credentials, o => o.ParentOrderId = parentOrder.Id);

        public void BindReserveToOrder(IReserve reserve, IOrder order, ICredentials credentials)
        {
            Submit(order, credentials, o => o.ReserveId = reserve.Id);
            _host.ChangeReserve(reserve.Id, r =>
            {
                r.OrderId = order.Id;
                r.Status = ReserveStatus.Started;
            });
        }
    }

    public partial class EditSession
    {
        private readonly List<(Guid reserveId, Guid orderId)> _startedReserves = new List<(Guid, Guid)>();
        private readonly Dictionary<Guid, int> _reserveGuestsCounts = new Dictionary<Guid, int>();

        /// <summary>Called by SubmitChanges once the orders are stored: the reserves follow them.</summary>
        internal void AfterSubmit()
        {
            SubmitClients();
            foreach (var (reserveId, orderId) in _startedReserves)
                _host.ChangeReserve(reserveId, r =>
                {
                    r.OrderId = orderId;
                    r.Status = ReserveStatus.Started;
                });
            foreach (var pair in _reserveGuestsCounts) _host.ChangeReserve(pair.Key, r => r.GuestsCount = pair.Value);
        }

        /// <summary>Applies the change to a copy of the order's cooking item and puts the copy in its place.</summary>
        internal static void ChangeItem(Order o, Guid itemId, Action<ProductItem> change)
        {
            var index = o.ItemList.FindIndex(i => i.Id == itemId);
            if (index < 0) throw new EntityNotFoundException($"Item {itemId} is not in order {o.Number}");
            var copy = ((ProductItem)o.ItemList[index]).Clone();
            change(copy);
            o.ItemList[index] = copy;
        }

        private void ChangeItem(IOrderStub order, IEntityStub item, Action<ProductItem> change) => Add(order, o => ChangeItem(o, item.Id, change));

        private static IOrderGuestItem FindGuest(Order o, Guid guestId) =>
            o.GuestList.FirstOrDefault(g => g.Id == guestId) ?? throw new EntityNotFoundException($"Guest {guestId} is not in order {o.Number}");

        public INewOrderStub CreateOrder(IReadOnlyList<ITable> tables)
        {
            var stub = (NewEntityStub)CreateOrder(tables.FirstOrDefault());
            Add(stub, o => o.TableList = tables.ToList());
            return stub;
        }

        public INewOrderStub ActivateReserve(IReserve reserve)
        {
            if (reserve.Order != null) throw new InvalidOperationException($"Reserve {reserve.Id} is already activated");
            var stub = CreateOrder(reserve.Tables);
            Add(stub, o =>
            {
                if (reserve.IsBanquet)
                    throw new ConstraintViolationException("Cannot close banquet. Closing reserve and creating order is meaningless for banquets, which are intended to coexist with orders.");
                o.ReserveId = reserve.Id;
                if (reserve.Client != null) o.ClientList.Add(reserve.Client);
            });
            _startedReserves.Add((reserve.Id, stub.Id));
            return stub;
        }

        public INewOrderGuestItemStub AddOrderGuest(Guid id, string name, IOrderStub order)
        {
            var stub = new NewEntityStub(id);
            Add(order, o =>
            {
                if (o.GuestList.Any(g => g.Id == id)) throw new InvalidOperationException($"Guest {id} already exists");
                o.GuestList.Add(new Guest { Id = id, Name = name });
            });
            return stub;
        }

        public void DeleteOrderGuest(IOrderStub order, IOrderGuestItem guest) =>
            Add(order, o =>
            {
                if (o.ItemList.Any(i => i.GuestId == guest.Id)) throw new InvalidOperationException($"Guest {guest.Name} has items");
                o.GuestList.Remove(FindGuest(o, guest.Id));
            });

        public void RenameOrderGuest(Guid guestId, string name, IOrderStub order) =>
            Add(order, o => o.GuestList[o.GuestList.IndexOf(FindGuest(o, guestId))] = new Guest { Id = guestId, Name = name });

        public void ChangeOrderWaiter(IOrderStub order, IUser waiter) => Add(order, o => o.Waiter = waiter);
        public void ChangeOrderTables(IOrderStub order, IReadOnlyList<ITable> tables) => Add(order, o => o.TableList = tables.ToList());
        public void SetOrderType(IOrderType orderType, IOrderStub order) => Add(order, o => o.OrderType = orderType);
        public void MarkOrderAsTab(string tabName, IOrderStub order) => Add(order, o => o.TabName = tabName);
        public void ChangeOrderComment(string comment, IOrderStub order) => Add(order, o => o.Comment = comment);
        public void ChangeOrderOriginName(string originName, IOrderStub order) => Add(order, o => o.OriginName = originName);
        public void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order) => Add(order, o => o.EstimatedGuestsCount = guestsCount);

        public void ChangeReserveGuestsCount(int guestsCount, IReserve reserve) => _reserveGuestsCounts[reserve.Id] = guestsCount;

        public INewOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course)
        {
            var stub = new NewEntityStub(id);
            Add(order, o =>
            {
                if (o.ItemList.Any(i => i.Id == id)) throw new InvalidOperationException($"Item {id} already exists");
                o.ItemList.Add(new ProductItem
                {
                    Id = id,
                    GuestId = guest == null ? o.FirstGuest().Id : FindGuest(o, guest.Id).Id,
                    Product = product,
                    Amount = amount,
                    Price = _host.Operations.GetPrice(product, size, null, DateTime.Now),
                    Size = size,
                    Course = course
                });
            });
            return stub;
        }

        public INewOrderCompoundItemStub AddOrderCompoundItem(Guid id, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, OrderItemCourse course) =>
            throw new NotSupportedException($"Product {product.Name} has no template: the in-memory front sells no compound items");

        public INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid id, IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        public INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, IProduct modifier, IProductGroup group, IOrderStub order, IOrderProductItemStub item)
        {
            ChangeItem(order, item, i =>
            {
                if (i.ModifierList.Any(m => m.Id == id)) throw new InvalidOperationException($"Modifier {id} already exists");
                i.ModifierList = i.ModifierList.Append(new ModifierItem { Id = id, Product = modifier, ProductGroup = group, Amount = amount * i.Amount, Price = modifier.Price }).ToList();
            });
            return new NewEntityStub(id);
        }

        public INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, IProduct modifier, IProductGroup group, IOrderStub order, IOrderCompoundItemStub item) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        public INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, IProduct modifier, IProductGroup group, IOrderStub order, IOrderCompoundItemComponentStub component) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        private void ChangeModifier(IOrderStub order, IEntityStub item, IOrderModifierItem modifier, Func<ProductItem, ModifierItem, ModifierItem> change) =>
            ChangeItem(order, item, i =>
            {
                var old = i.ModifierList.FirstOrDefault(m => m.Id == modifier.Id) ?? throw new EntityNotFoundException($"Modifier {modifier.Id} is not on item {i.Id}");
                var changed = change(i, old.Clone());
                i.ModifierList = i.ModifierList.Select(m => m.Id == old.Id ? changed : m).Where(m => m != null).ToList();
            });

        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderProductItem item, IOrderModifierItem modifier) =>
            ChangeModifier(order, item, modifier, (i, m) => { m.Amount = m.AmountIndependentOfParentAmount ? amount : amount * i.Amount; return m; });

        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItem item, IOrderModifierItem modifier) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItemComponent component, IOrderModifierItem modifier) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        public void DeleteOrderModifierItem(IOrderStub order, IOrderProductItem item, IOrderModifierItem modifier) =>
            ChangeModifier(order, item, modifier, (i, m) => null);

        public void DeleteOrderModifierItem(IOrderStub order, IOrderCompoundItem item, IOrderModifierItem modifier) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        public void DeleteOrderModifierItem(IOrderStub order, IOrderCompoundItemComponent component, IOrderModifierItem modifier) =>
            throw new NotSupportedException("The in-memory front sells no compound items");

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order) =>
            ChangeItem(order, item, i =>
            {
                if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "The amount must be positive");
                // Modifiers that depend on the amount follow it.
                i.ModifierList = i.ModifierList.Select(m =>
                {
                    var c = m.Clone();
                    if (!c.AmountIndependentOfParentAmount) c.Amount = c.Amount / i.Amount * amount;
                    return c;
                }).ToList();
                i.Amount = amount;
            });

        public void ChangeOrderCookingItemCourse(OrderItemCourse course, IOrderCookingItemStub item, IOrderStub order) => ChangeItem(order, item, i => i.Course = course);
        public void ChangeOrderCookingItemSize(IProductSize size, IOrderCookingItemStub item, IOrderStub order) =>
            ChangeItem(order, item, i =>
            {
                i.Size = size;
                i.Price = i.OpenPrice ?? _host.Operations.GetPrice(i.Product, size, null, DateTime.Now);
            });
        public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item) => ChangeItem(order, item, i => i.Comment = new OrderItemComment(comment));
        public void DeleteOrderItemComment(IOrderStub order, IOrderCookingItemStub item) => ChangeItem(order, item, i => i.Comment = null);

        public void SetOpenPrice(decimal price, IOrderProductItemStub item, IOrderStub order) =>
            ChangeItem(order, item, i =>
            {
                if (!(i.Product is Product p && p.CanSetOpenPrice)) throw new InvalidOperationException($"Product {i.Product.Name} has no open price");
                i.OpenPrice = price;
                i.Price = price;
            });

        public void ChangeOrderItemMarkingCode(string markingCode, IOrderStub order, IOrderProductItemStub item) => ChangeItem(order, item, i => i.CommodityMark = markingCode);

        public void ServeOrderCookingItem(IOrderCookingItem item, IOrderStub order) =>
            ChangeItem(order, item, i =>
            {
                if (i.Status == OrderItemStatus.NotPrinted) throw new InvalidOperationException($"Item {i.Id} is not printed");
                i.Status = OrderItemStatus.Served;
                i.ServeTime = DateTime.Now;
            });

        public void UnserveOrderCookingItem(IOrderCookingItem item, IOrderStub order) =>
            ChangeItem(order, item, i =>
            {
                i.Status = i.CookingFinishTime != null ? OrderItemStatus.Ready : i.CookingStartTime != null ? OrderItemStatus.CookingStarted : OrderItemStatus.Printed;
                i.ServeTime = null;
            });

        public void GroupOrderCookingItems(IReadOnlyList<IOrderCookingItem> items, IOrderStub order)
        {
            if (items.Count < 2) throw new ArgumentException("At least two items are mixed", nameof(items));
            var group = Guid.NewGuid();
            foreach (var item in items) ChangeItem(order, item, i => i.MixGroupId = group);
        }

        public INewOrderCookingItemStub SplitOrderCookingItem(decimal amount, IOrderStub order, IOrderCookingItemStub item)
        {
            var stub = new NewEntityStub();
            Add(order, o =>
            {
                var source = (ProductItem)o.ItemList.FirstOrDefault(i => i.Id == item.Id) ?? throw new EntityNotFoundException($"Item {item.Id} is not in order {o.Number}");
                if (amount <= 0 || amount >= source.Amount) throw new ArgumentOutOfRangeException(nameof(amount), $"Split off between 0 and {source.Amount}");
                var part = source.Clone();
                part.Id = stub.Id;
                part.Amount = amount;
                part.ModifierList = source.ModifierList.Select(m => { var c = m.Clone(); c.Id = Guid.NewGuid(); if (!c.AmountIndependentOfParentAmount) c.Amount = c.Amount / source.Amount * amount; return c; }).ToList();
                o.ItemList.Add(part);
                ChangeItem(o, source.Id, i => i.Amount -= amount);
            });
            return stub;
        }

        public void MoveOrderItemToAnotherGuest(IOrderRootItemStub item, IOrderGuestItemStub guest, IOrderStub order) =>
            Add(order, o => ChangeItem(o, item.Id, i => i.GuestId = FindGuest(o, guest.Id).Id));

        public void MoveOrderItemToAnotherOrder(IOrderRootItemStub item, IOrder sourceOrder, IOrderGuestItemStub targetGuest, IOrderStub targetOrder)
        {
            ProductItem moved = null;
            Add(sourceOrder, o =>
            {
                moved = (ProductItem)o.ItemList.FirstOrDefault(i => i.Id == item.Id) ?? throw new EntityNotFoundException($"Item {item.Id} is not in order {o.Number}");
                o.ItemList.Remove(moved);
                o.ComboList = o.ComboList.Where(c => !c.Items.ContainsValue(item.Id)).ToList();
            });
            Add(targetOrder, o =>
            {
                var copy = moved.Clone();
                copy.GuestId = targetGuest == null ? o.FirstGuest().Id : FindGuest(o, targetGuest.Id).Id;
                copy.MixGroupId = null;
                o.ItemList.Add(copy);
            });
        }

        public void DeleteOrderItem(IOrderStub order, IOrderRootItem item) =>
            Add(order, o =>
            {
                var stored = o.ItemList.FirstOrDefault(i => i.Id == item.Id) ?? throw new EntityNotFoundException($"Item {item.Id} is not in order {o.Number}");
                if (((ProductItem)stored).Status != OrderItemStatus.NotPrinted) throw new InvalidOperationException($"Item {item.Id} is printed: delete it with a removal reason");
                o.ItemList.Remove(stored);
            });

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrderStub order, IReadOnlyList<IOrderRootItem> items)
        {
            if (writeoffOptions?.RemovalType == null) throw new ArgumentNullException(nameof(writeoffOptions), "A removal reason is required");
            foreach (var item in items) ChangeItem(order, item, i => i.Deleted = true);
        }

        private OrderCombo ChangeCombo(Order o, Guid comboId, Action<OrderCombo> change)
        {
            var old = o.ComboList.FirstOrDefault(c => c.Id == comboId) ?? throw new EntityNotFoundException($"Combo {comboId} is not in order {o.Number}");
            var copy = old.Clone();
            change(copy);
            o.ComboList = o.ComboList.Select(c => c.Id == comboId ? copy : c).ToList();
            return copy;
        }

        public INewOrderComboStub AddOrderCombo(Guid id, string name, int amount, decimal price, Guid sourceActionId, Guid programId, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items, IOrderStub order, IOrderGuestItemStub guest, IProductSize size)
        {
            Add(order, o =>
            {
                if (o.ComboList.Any(c => c.Id == id)) throw new InvalidOperationException($"Combo {id} already exists");
                var missing = items.Values.FirstOrDefault(i => o.ItemList.All(x => x.Id != i.Id));
                if (missing != null) throw new EntityNotFoundException($"Item {missing.Id} is not in order {o.Number}");
                o.ComboList = o.ComboList.Append(new OrderCombo
                {
                    Id = id, Name = name, Amount = amount, Price = price, SourceActionId = sourceActionId,
                    GuestId = FindGuest(o, guest.Id).Id, Items = items.ToDictionary(p => p.Key, p => p.Value.Id)
                }).ToList();
            });
            return new NewEntityStub(id);
        }

        public INewOrderComboStub UpdateOrderComboItems(Guid id, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items, IOrderStub order)
        {
            Add(order, o => ChangeCombo(o, id, c => c.Items = items.ToDictionary(p => p.Key, p => p.Value.Id)));
            return new NewEntityStub(id);
        }

        public void ChangeComboAmount(int amount, IOrderComboStub combo, IOrderStub order) =>
            Add(order, o => ChangeCombo(o, combo.Id, c =>
            {
                if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "The amount must be positive");
                c.Amount = amount;
            }));

        public void DeleteOrderCombo(IOrderCombo combo, IOrderStub order) =>
            Add(order, o =>
            {
                ChangeCombo(o, combo.Id, _ => { });
                o.ComboList = o.ComboList.Where(c => c.Id != combo.Id).ToList();
            });

        private void AddDiscount(IOrderStub order, IDiscountType discountType, decimal? sum, string cardNumber) =>
            Add(order, o =>
            {
                if (discountType.Deleted || !discountType.IsActive) throw new InvalidOperationException($"Discount {discountType.Name} is not active");
                if (o.DiscountList.Any(d => d.DiscountType.Id == discountType.Id)) throw new InvalidOperationException($"Discount {discountType.Name} is already applied");
                if (discountType.DiscountByFlexibleSum != (sum != null)) throw new InvalidOperationException(sum == null ? $"Discount {discountType.Name} needs a sum" : $"Discount {discountType.Name} has no sum");
                o.DiscountList = o.DiscountList.Append(new DiscountItem { Id = Guid.NewGuid(), DiscountType = discountType, FlexibleSum = sum, CardNumber = cardNumber }).ToList();
            });

        /// <summary>Adds a payment; an external one carries the payment system's data.</summary>
        public IPaymentItemStub AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order)
        {
            var stub = AddPaymentItem(sum, paymentType, order);
            if (additionalData != null) ChangePaymentItemCustomData(additionalData.CustomData, stub, order);
            return stub;
        }

        public void AddDiscount(IDiscountType discountType, IOrderStub order) => AddDiscount(order, discountType, null, null);
        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order) => AddDiscount(order, discountType, sum, null);
        public void AddDiscountByCardNumber(string cardNumber, IOrderStub order, IDiscountCard discountCard) => AddDiscount(order, discountCard.DiscountType, null, cardNumber);

        public void DeleteDiscount(IDiscountItem discount, IOrderStub order) =>
            Add(order, o =>
            {
                if (o.DiscountList.All(d => d.Id != discount.Id)) throw new EntityNotFoundException($"Discount {discount.DiscountType.Name} is not on order {o.Number}");
                o.DiscountList = o.DiscountList.Where(d => d.Id != discount.Id).ToList();
            });
    }
}

// Namespaces of the front's API that 009's files import without using a type of them (a namespace exists by its types).
namespace Brarovo.Front.Api.Data.View { internal static class NamespaceAnchor { } }
namespace Brarovo.Front.Api.Data.Produce { internal static class NamespaceAnchor { } }
namespace Brarovo.Front.Api.Data.Terminal { internal static class NamespaceAnchor { } }
namespace Brarovo.Front.Api.PluginSettings { internal static class NamespaceAnchor { } }
namespace Brarovo.Front.Api.V9Preview4Model.UiModel { internal static class NamespaceAnchor { } }
namespace Brarovo.Front.Api.V9Preview7Model.UiModel { internal static class NamespaceAnchor { } }
