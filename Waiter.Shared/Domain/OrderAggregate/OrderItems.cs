using System.Text.Json.Serialization;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Enums;

namespace Waiter.Shared.Domain.OrderAggregate
{
    /// <summary>
    /// Anything a guest has on the order: a product, a combo, a coperto or a service. The JSON of
    /// an item names its kind in "$type", so the app reads the fields of that kind.
    /// </summary>
    [JsonDerivedType(typeof(OrderProduct), nameof(OrderProduct))]
    [JsonDerivedType(typeof(OrderCombo), nameof(OrderCombo))]
    [JsonDerivedType(typeof(OrderCoperto), nameof(OrderCoperto))]
    [JsonDerivedType(typeof(OrderService), nameof(OrderService))]
    public abstract class OrderItem
    {
        protected OrderItem(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    public class OrderProduct : OrderItem
    {
        public OrderProduct(Guid id, Product product) : base(id)
        {
            Product = product;
        }

        public Product Product { get; }
        public decimal Amount { get; set; } = 1;
        public string Comment { get; set; }
        public CourseNumber Course { get; set; }
        public bool Deleted { get; set; }
        public List<OrderModifier> Modifiers { get; set; } = new();
        /// <summary>Price of one unit with its modifiers, as the front counts it.</summary>
        public decimal? PriceDto { get; set; }
        /// <summary>Price the waiter typed in for a product sold at a free price.</summary>
        public decimal? OpenPrice { get; set; }
        public DateTime? PrintTime { get; set; }
        public DateTime? CookingStartTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public DateTime? ServeTime { get; set; }
        public OrderItemStatus Status { get; set; }
        public ProductSize Size { get; set; }
        public decimal ResultSum { get; set; }
        public string MarkingCode { get; set; }
        /// <summary>True when the item is mixed with the item after it (served together).</summary>
        public bool IsMix { get; set; }
    }

    public class OrderModifier
    {
        public OrderModifier(Guid id, Product product, int amount, bool amountIndependentOfParentAmount)
        {
            Id = id;
            Product = product;
            Amount = amount;
            AmountIndependentOfParentAmount = amountIndependentOfParentAmount;
        }

        public Guid Id { get; }
        public Product Product { get; }
        /// <summary>Per one unit of the parent item unless AmountIndependentOfParentAmount.</summary>
        public int Amount { get; set; }
        public bool AmountIndependentOfParentAmount { get; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        /// <summary>Group of a group modifier; Guid.Empty for a simple modifier.</summary>
        public Guid ModifierGroupFixedId { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>A combo: its products keyed by the combo group they fill.</summary>
    public class OrderCombo : OrderItem
    {
        public OrderCombo(Guid id) : base(id) { }

        public string Name { get; set; }
        public int Amount { get; set; }
        public Guid SourceActionId { get; set; }
        public Dictionary<Guid, OrderProduct> Skeleton { get; set; } = new();
        public decimal Price { get; set; }
    }

    /// <summary>The cover charge line of a guest.</summary>
    public class OrderCoperto : OrderItem
    {
        public OrderCoperto(Guid id, Product coperto) : base(id)
        {
            Coperto = coperto;
        }

        public Product Coperto { get; }
        public int Amount { get; set; }
        public string Comment { get; set; }
        public CourseNumber Course { get; set; }
        public DateTime? PrintTime { get; set; }
        public DateTime? CookingStartTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public DateTime? ServeTime { get; set; }
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderService : OrderItem
    {
        public OrderService(Guid id, Product service) : base(id)
        {
            Service = service;
        }

        public Product Service { get; }
    }
}
