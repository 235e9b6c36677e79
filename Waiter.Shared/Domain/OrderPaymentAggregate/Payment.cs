using Waiter.Shared.Network.DTO;

namespace Waiter.Shared.Domain.OrderPaymentAggregate
{
    /// <summary>What a payment type is for the waiter's app: cash, card, fast payment system, loyalty wallets.</summary>
    public enum PaymentTypeKind
    {
        Cash,
        BankCard,
        Sbp,
        External,
        ExternalCard,
        ExternalLoyalty,
        ExternalLoyaltyBonus,
        ExternalLoyaltyDeposit,
        Card5Bonus,
        Card5Deposit
    }

    public record PaymentType(Guid Id, string Name, PaymentTypeKind Kind);

    /// <summary>A payment type with the sum already put on it (older clients read this shape).</summary>
    public record PaymentTypeV0(Guid Id, string Name, PaymentTypeKind Kind)
    {
        public decimal Sum { get; set; }
    }

    public record PaymentItem(decimal Sum, PaymentType PaymentType);

    /// <summary>Where the guest wants the electronic receipt sent; either may be null.</summary>
    public class EReceipt
    {
        public string PhoneNumber { get; set; }
        public string EmailAddress { get; set; }
    }

    /// <summary>What the app shows on the payment screen of an order.</summary>
    public record OrderCheckout(
        Guid OrderId,
        int OrderNumber,
        List<PaymentTypeV0> PaymentTypes,
        decimal Prepayment,
        decimal DiscountsSum,
        decimal FullSum,
        decimal ResultSum,
        EReceipt EReceipt)
    {
        /// <summary>What is still to pay after the prepayment.</summary>
        public decimal LeftToPay => Math.Max(0m, ResultSum - Prepayment);
    }

    /// <summary>Whether the order must be split between cash registers before it is paid.</summary>
    public enum OrderSplitRequirement
    {
        NotRequired,
        SplitRequired,
        SplitImpossible
    }
}
