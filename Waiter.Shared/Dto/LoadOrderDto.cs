using Waiter.Shared.Domain.Food;
using Waiter.Shared.Domain.OrderAggregate;

namespace Waiter.Shared.Dto
{
    /// <summary>An order with the stop list at the time it was read, so the app can check amounts.</summary>
    public class LoadOrderDto
    {
        public Order Order { get; set; }
        public List<StopListProduct> Stoplist { get; set; } = new();
    }
}
