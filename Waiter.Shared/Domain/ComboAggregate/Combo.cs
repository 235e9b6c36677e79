namespace Waiter.Shared.Domain.ComboAggregate
{
    /// <summary>A group of a combo offer: the guest picks one of its products.</summary>
    public record ComboCategory(Guid Id, string Name, IReadOnlyList<Guid> ProductIds);

    /// <summary>Where the combo offers of an order come from (the loyalty system).</summary>
    public interface IComboSource
    {
        Task<IReadOnlyList<ComboCategory>> GetComboForOrder(Guid orderId);
    }
}
