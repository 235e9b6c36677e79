using System.Text.Json.Serialization;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.Users;

namespace Waiter.Shared.Domain.OrderAggregate
{
    /// <summary>
    /// An order as the waiter's app sees it: guests with their items, tables, discounts. The JSON
    /// of a tab, delivery or fast food order names its kind in "$type".
    /// </summary>
    [JsonDerivedType(typeof(Order), nameof(Order))]
    [JsonDerivedType(typeof(FastFoodOrder), nameof(FastFoodOrder))]
    [JsonDerivedType(typeof(Tab), nameof(Tab))]
    [JsonDerivedType(typeof(DeliveryOrder), nameof(DeliveryOrder))]
    public class Order
    {
        public Guid Id { get; set; }
        public int Revision { get; set; }
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public OrderStatus Status { get; set; }
        public Client Client { get; set; }
        public List<OrderDiscount> Discounts { get; set; } = new();
        public List<Table> Tables { get; set; } = new();
        /// <summary>The waiter of the order; null when it has none.</summary>
        public User User { get; set; }
        public List<Guest> Guests { get; set; } = new();
        public OrderType OrderType { get; set; }
        public int? EstimatedGuestsCount { get; set; }
        public string Comment { get; set; }
        public bool IsFiscalizedBeforePayment { get; set; }

        /// <summary>Sum of the applied discounts; discounts are stored negative, so this is zero or less.</summary>
        public decimal DiscountsSum => Discounts?.Sum(x => x.Sum) ?? 0m;
    }

    public class FastFoodOrder : Order
    {
    }

    /// <summary>A tab (bar bill) kept under a name.</summary>
    public class Tab : Order
    {
        public Tab(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class DeliveryOrder : Order
    {
        public DeliveryOrder(string clientName, string phone)
        {
            ClientName = clientName;
            Phone = phone;
        }

        public string ClientName { get; }
        public string Phone { get; }
        public DateTime? ActualDeliverTime { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public DateTime? ExpectedDeliverTime { get; set; }
        public DateTime? SendTime { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public User Courier { get; set; }
    }

    public class Guest
    {
        public Guest(Guid id, string name, List<OrderItem> items)
        {
            Id = id;
            Name = name;
            Items = items ?? new List<OrderItem>();
        }

        public Guid Id { get; }
        public string Name { get; }
        public List<OrderItem> Items { get; }
    }

    public class Client
    {
        public Client(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Surname { get; set; }
        public string Comment { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public record OrderType(Guid Id, string Name, bool IsActive, bool IsDefaultForServiceType);

    /// <summary>A discount applied to the order; Sum is negative (it lowers the total).</summary>
    public record OrderDiscount(decimal Sum, Guid DiscountId);

    /// <summary>Part of an item moved to another guest when the item is split.</summary>
    public record GuestSplit(Guid GuestId, decimal Amount);
}
