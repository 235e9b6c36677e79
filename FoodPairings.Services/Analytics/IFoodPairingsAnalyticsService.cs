using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Network.DTO.FoodPairings;

namespace FoodPairings.Services.Analytics
{
    public interface IFoodPairingsAnalyticsService
    {
        /// <summary>Records that a waiter added a suggested item to an order.</summary>
        void TrackFoodPairingItemAdded(Guid orderId, Guid itemId);

        /// <summary>Records which of the closed order's added items were sold beside a trigger product.</summary>
        void TrackFoodPairingOrderInfo(IOrder order);

        Task<FoodPairingsAnalyticsDto> GetFoodPairingsAnalytics(DateTime from, DateTime to);
    }
}
