namespace Waiter.Shared.Domain.Food
{
    /// <summary>On whom the cost of deleted printed items is written off.</summary>
    public enum WriteoffType : byte
    {
        None = 0,
        Restaurant = 1,
        OrderWaiter = 2,
        AnotherUser = 3
    }

    public record DeletionReason(Guid Id, string Name, WriteoffType WriteoffType, bool CommentRequired);

    /// <summary>Request to delete order items; printed items need a reason and a write-off type.</summary>
    public class OrderItemsDeletion
    {
        public List<Guid> OrderItemIds { get; set; } = new();
        public Guid? DeletionReasonId { get; set; }
        public WriteoffType? WriteoffType { get; set; }
        public string Comment { get; set; }
        /// <summary>The user the write-off goes to, for <see cref="Food.WriteoffType.AnotherUser"/>.</summary>
        public Users.User User { get; set; }
    }
}
