using Waiter.Shared.Domain;

namespace Waiter.Shared.Network.DTO.OrderCreation
{
    /// <summary>A new order on tables; Guests name the guests and the products each starts with.</summary>
    public record OrderDto(IReadOnlyList<Guid> Tables, IReadOnlyList<GuestDto> Guests, Guid? OrderType, int? EstimatedGuestsCount);

    public record GuestDto(string Name, List<Guid> Products);
}

namespace Waiter.Shared.Network.DTO.FoodPairings
{
    /// <summary>A food pairing: when a trigger product is ordered, the suggested products are offered.</summary>
    public class FoodPairingRequestDto
    {
        public List<Guid> TriggerProducts { get; set; } = new();
        public List<Guid> SuggestedProducts { get; set; } = new();
    }

    /// <summary>A stored food pairing as the waiter server lists and creates it.</summary>
    public class FoodPairingDto : FoodPairingRequestDto
    {
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Food pairings' results over a period: suggested items the waiters added, and those of them sold
    /// in closed orders beside a trigger product (amount and sum).
    /// </summary>
    public record FoodPairingsAnalyticsDto(int ItemsAdded, int OrdersWithPairings, decimal ItemsSold, decimal Revenue);
}

namespace Waiter.Shared.Network.DTO.MarkingVerification
{
    public record SaleIsAllowedResponseDto(string Gtin)
    {
        public bool SaleIsAllowed => true;
    }

    public record SaleIsForbiddenResponseDto
    {
        public bool SaleIsAllowed => false;
    }
}

namespace Waiter.Shared.Network.DTO.Restaurant
{
    /// <summary>The restaurant's sections with their tables and the ids of the waiter's own tables.</summary>
    public record TablesDTO(IReadOnlyList<Section> Sections, IReadOnlyList<Guid> MyTables);
}

namespace Waiter.Shared.Network.DTO.PersonalSales
{
    public record ClosedOrderDto(DateTime CloseTime, decimal Sum, Guid WaiterId);

    /// <summary>A waiter's closed orders of a period and their total.</summary>
    public record PersonalSalesDto(List<ClosedOrderDto> ClosedOrders)
    {
        public decimal Total => ClosedOrders.Sum(x => x.Sum);
        public int OrdersCount => ClosedOrders.Count;
    }
}

namespace Waiter.Shared.Network.DTO.MobileNotifications
{
    public record DishesReadyNotificationDto(Guid UserId, Guid DepartmentId, int TableNumber, Guid TableId, List<DishesReadyNotificationDto.ReadyDish> Dishes)
    {
        public record ReadyDish(Guid Id, string Name);
    }

    public record DishesOutOfStockNotificationDto(Guid UserId, Guid DepartmentId, IReadOnlyList<string> Dishes);

    public record DishesWillBeOutOfStockNotificationDto(Guid UserId, Guid DepartmentId, IReadOnlyList<string> Dishes);

    public record DishesBackInStockNotificationDto(Guid UserId, Guid DepartmentId, IReadOnlyList<string> Dishes);
}
