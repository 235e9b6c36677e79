/*
 * Exposes food-pairing analytics under api/v1/metrics. A POST hands an item-added event, made of
 * an order id and an item id, to the analytics service and answers 202 Accepted. A GET returns
 * analytics for a date range.
 */
using System.Net;
using System.Web.Http;
using FoodPairings.Services.Analytics;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.FoodPairings
{
    [RoutePrefix("api/v1/metrics")]
    public class MetricsController : RestApiController
    {
        private readonly IFoodPairingsAnalyticsService _foodPairingsAnalyticsService;
        
        public MetricsController(IFoodPairingsAnalyticsService foodPairingsAnalyticsService)
        {
            _foodPairingsAnalyticsService = foodPairingsAnalyticsService;
        }
        
        [HttpPost]
        [Route("food-pairing-item-added")]
        public IHttpActionResult SaveFoodPairingItemAddedEvent(FoodPairingItemAddedEventDto dto)
        {
            _foodPairingsAnalyticsService.TrackFoodPairingItemAdded(
                dto.OrderId,
                dto.ItemId);
            // 202 Accepted with no body is returned as soon as the tracking call returns.
            return StatusCode(HttpStatusCode.Accepted);
        }
        
        [HttpGet]
        [Route("food-pairings")]
        public async Task<IHttpActionResult> GetFoodPairingsAnalytics(DateTime from, DateTime to)
        {
            var analyticsDto = await _foodPairingsAnalyticsService.GetFoodPairingsAnalytics(from, to)
                .ConfigureAwait(false);
            return Ok(analyticsDto);
        }
    }
}
