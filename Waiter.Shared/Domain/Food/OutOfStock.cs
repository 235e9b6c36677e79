using System.Collections.ObjectModel;

namespace Waiter.Shared.Domain.Food.OutOfStock
{
    public record OutOfStockPosition(Guid Id, string Name, decimal Amount);

    /// <summary>Products on the stop list with their remaining amounts, looked up by product id.</summary>
    public class OutOfStockList : KeyedCollection<Guid, OutOfStockPosition>
    {
        protected override Guid GetKeyForItem(OutOfStockPosition item) => item.Id;
    }

    /// <summary>Positions are the same product when their ids match, whatever the amount.</summary>
    public class OutOfStockPositionComparer : IEqualityComparer<OutOfStockPosition>
    {
        public bool Equals(OutOfStockPosition x, OutOfStockPosition y) =>
            ReferenceEquals(x, y) || (x is not null && y is not null && x.Id == y.Id);

        public int GetHashCode(OutOfStockPosition obj) => obj.Id.GetHashCode();
    }
}
