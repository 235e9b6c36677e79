using Waiter.Shared.Domain;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.OrderPaymentAggregate;

namespace Waiter.Shared.Network.DTO
{
    public class LoginUserRequestDto
    {
        public string UserPin { get; set; }
    }

    public class ChangeOrderTableRequestDto
    {
        /// <summary>Id of the new table.</summary>
        public Guid Id { get; set; }
    }

    public class ActivateReserveRequestDto
    {
        /// <summary>Order type of the order opened for the reserve; null for the default.</summary>
        public OrderType OrderType { get; set; }
    }

    public class MixOrderItemsRequestDto
    {
        /// <summary>The item served together with the item of the route.</summary>
        public Guid ConsecutiveItemId { get; set; }
    }

    public class MoveOrderItemsRequestDto
    {
        public Guid SourceOrder { get; set; }
        public List<Guid> Items { get; set; } = new();
    }

    public record MenuDateResponseDto(DateTime Date);

    /// <summary>Description card of a product: food values per 100 g, allergens, picture as base64.</summary>
    public record ProductDescription(
        string Description,
        decimal? Caloricity,
        decimal? Carbohydrate,
        decimal? Protein,
        decimal? Fat,
        List<string> Allergens,
        string MenuImage);

    public record OrderSplitStateResponseDto(OrderSplitRequirement SplitRequirement);

    public record OrderSplitResponseDto(Order[] Orders);

    public class PaymentItemDto
    {
        public decimal Amount { get; set; }
        /// <summary>Id of the payment type.</summary>
        public Guid PaymentType { get; set; }
    }

    public class OrderPaymentDataRequestDto
    {
        public Guid OrderId { get; set; }
        public List<PaymentItemDto> AddedPayments { get; set; } = new();
        public EReceipt EReceiptDestinations { get; set; }
    }

    /// <summary>Cover charge: products that are coperto and the coperto product of each section.</summary>
    public class CopertoConfiguration
    {
        public CopertoConfiguration(IReadOnlyList<Guid> products, IReadOnlyList<CopertoForSection> sections)
        {
            Products = products ?? Array.Empty<Guid>();
            Sections = sections ?? Array.Empty<CopertoForSection>();
        }

        public IReadOnlyList<Guid> Products { get; }
        public IReadOnlyList<CopertoForSection> Sections { get; }

        /// <summary>Coperto is on when at least one coperto product is configured.</summary>
        public bool Enabled => Products.Count > 0;
    }

    public record CopertoForSection(Guid SectionId, Guid ProductId);

    public class FoodPairingItemAddedEventDto
    {
        public Guid OrderId { get; set; }
        public Guid ItemId { get; set; }
    }

    public class LoyaltyPlantRequestDto
    {
        public Guid OrderId { get; set; }
        public string QrCode { get; set; }
    }

    public class LoyaltyPlantResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class WaiterCheckinRequest
    {
        public Guid OrderId { get; set; }
        /// <summary>Card number, phone or QR value the waiter scanned.</summary>
        public string ScannedValue { get; set; }
    }

    public class WaiterUncheckinRequest
    {
        public Guid OrderId { get; set; }
    }

    public class Upsale
    {
        public string SuggestionText { get; set; }
    }

    public class LoyaltyProgramResult
    {
        public Upsale[] Upsales { get; set; } = Array.Empty<Upsale>();
    }

    /// <summary>What the loyalty system gives the order: gift products (by SKU) and program results.</summary>
    public class LoyaltyResult
    {
        public List<string> ProductGiftsSKU { get; set; } = new();
        public List<LoyaltyProgramResult> ProgramResults { get; set; } = new();
    }

    /// <summary>Loyalty as the waiter sees it: a result with the guest's wallets, or only a message.</summary>
    public class WaiterLoyaltyResult
    {
        public WaiterLoyaltyResult(LoyaltyResult loyaltyResult, IReadOnlyList<ClientWallet> wallets)
        {
            LoyaltyResult = loyaltyResult;
            Wallets = wallets ?? Array.Empty<ClientWallet>();
        }

        public WaiterLoyaltyResult(string waiterMessage)
        {
            WaiterMessage = waiterMessage;
            Wallets = Array.Empty<ClientWallet>();
        }

        public LoyaltyResult LoyaltyResult { get; }
        public IReadOnlyList<ClientWallet> Wallets { get; }
        public string WaiterMessage { get; }
    }

    /// <summary>How much of the order may be paid from each loyalty payment type.</summary>
    public class PaymentLimitsResponseDto
    {
        /// <summary>Limit by payment type id.</summary>
        public Dictionary<Guid, decimal> PaymentLimits { get; set; } = new();
        public decimal BonusSum { get; set; }
        public decimal DepositSum { get; set; }
    }
}
