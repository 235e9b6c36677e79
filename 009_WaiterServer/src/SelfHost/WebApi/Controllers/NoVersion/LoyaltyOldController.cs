/*
 * Unversioned loyalty endpoints under /api that act on orders held in IOrderRepository. getLoyalty
 * and paymentLimits use TryGet and answer not-found for unknown orders, while checkin and
 * uncheckin use Get directly. After a check-in or uncheck-in, the order is re-read and refreshed
 * through ForceUpdate with the front operation service. The endpoint then throws if the guest link
 * did not change as expected. getLoyalty answers multipart content when the client asks for
 * multipart/form-data, and plain JSON otherwise.
 */
using Arbus.Network.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Http;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.SelfHost.WebApi.Controllers.NoVersion
{
    [RoutePrefix("api")]
    public class LoyaltyOldController : RestApiController
    {
        private ILoyaltySystem _loyaltySystem;
        private IOrderRepository _ordersCache;
        private Brarovo.Front.Api.IOperationService _operations;
        private readonly ILogger<LoyaltyOldController> _logger;

        public LoyaltyOldController(
            ILoyaltySystem loyaltySystem,
            IOrderRepository ordersCache,
            Brarovo.Front.Api.IOperationService operations)
        {
            _loyaltySystem = loyaltySystem;
            _ordersCache = ordersCache;
            _operations = operations;
            _logger = LogHost.GetLogger<LoyaltyOldController>();
        }

        [Route("op/getLoyalty")]
        [HttpPost]
        public async Task<IHttpActionResult> GetLoyalty([Required] WaiterUncheckinRequest dto)
        {
            var order = TryGetOrder(dto.OrderId);

            if (order == null)
            {
                return OrderNotFound(dto.OrderId);
            }

            var clientLoyalty = await _loyaltySystem.GetClientLoyalty(order).ConfigureAwait(false);
            // Contains compares whole header values, so an Accept entry carrying parameters, such
            // as q=0.9, does not count as a match.
            if (CanSendMultipartResponse(Request))
            {
                var response = Request.CreateResponse(HttpStatusCode.OK);
                response.Content = CreateMultipartContentForLoyalty(clientLoyalty);
                return ResponseMessage(response);
            }
            return Ok(clientLoyalty.LoyaltyResult);
        }

        private static bool CanSendMultipartResponse(HttpRequestMessage request)
        {
            return request.Headers.Accept.Contains(new MediaTypeWithQualityHeaderValue("multipart/form-data"));
        }

        /// <summary>
        /// Builds a "loyalty" JSON part and, only when the photo bytes are non-null, a "photo"
        /// part.
        /// </summary>
        public static MultipartFormDataContent CreateMultipartContentForLoyalty(ClientLoyalty clientLoyalty)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            AddLoyaltyResult(content, clientLoyalty.LoyaltyResult);
            AddPhoto(content, clientLoyalty.ClientPhoto);
            return content;
        }

        private static void AddPhoto(MultipartFormDataContent content, byte[] clientPhoto)
        {
            if (clientPhoto != null)
            {
                ByteArrayContent photoContent = new ByteArrayContent(clientPhoto);
                content.Add(photoContent, "photo");
            }
        }

        private static void AddLoyaltyResult(MultipartFormDataContent content, WaiterLoyaltyResult loyaltyResult)
        {
            // Serialized with System.Text.Json default options rather than the Web API formatter
            // used by the Ok branch, so property naming can differ between the two response forms.
            string jsonString = JsonSerializer.Serialize(loyaltyResult);
            var stringContent = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
            content.Add(stringContent, "loyalty");
        }

        [Route("op/uncheckin")]
        [HttpPost]
        public async Task<IHttpActionResult> UnlinkGuest([Required] WaiterUncheckinRequest dto)
        {
            _logger.BeginScope($"OrderId {dto.OrderId}");

            var order = _ordersCache.Get(dto.OrderId);
            await _loyaltySystem.Uncheckin(order, User.Credentials).ConfigureAwait(false);

            // The order is re-read after the loyalty call, so HasClient reflects the state after
            // the uncheck-in rather than the copy loaded before it.
            var orderAfterUncheckin = _ordersCache.Get(dto.OrderId).ForceUpdate(_operations);

            if (orderAfterUncheckin.HasClient)
            {
                throw new Exception($"Uncheck-in Validation Failed. No client expected to be linked to order '{dto.OrderId}' and no errorMessage provided.");
            }

            return NoContent();
        }

        [Route("op/checkin")]
        [HttpPost]
        public async Task<IHttpActionResult> LinkGuest([Required] WaiterCheckinRequest dto)
        {
            var order = _ordersCache.Get(dto.OrderId);
            await _loyaltySystem.Checkin(order, dto.ScannedValue, User.Credentials);

            // Same re-read and refresh as in uncheck-in. Here the check requires a guest to be
            // linked.
            var orderAfterCheckin = _ordersCache.Get(dto.OrderId).ForceUpdate(_operations);

            if (!orderAfterCheckin.HasClient)
            {
                throw new Exception("Check-in Validation Failed. No guest linked to order and no errorMessage provided.");
            }

            return NoContent();
        }

        [Route("orders/{orderId}/loyalty/paymentLimits")]
        [HttpGet]
        public async Task<IHttpActionResult> GetPaymentLimits([Required] Guid orderId)
        {
            var order = TryGetOrder(orderId);

            if (order == null)
            {
                return OrderNotFound(orderId);
            }

            var result = await _loyaltySystem.GetPaymentLimits(order);

            // The bonus and deposit limits are logged before being returned as the response body.
            _logger.LogInformation("Bonus limit: {bonus}, Deposit limit: {value}", result.BonusSum, result.DepositSum);

            return Ok(result);
        }

        [Route("loyalty/forOrder/{orderId}")]
        [HttpGet]
        public async Task<LoyaltyResult> GetLoyaltyForOrder([Required] Guid orderId)
        {
            var orderLoyalty = await _loyaltySystem.GetOrderLoyalty(orderId).ConfigureAwait(false);

            // A missing result becomes an empty LoyaltyResult, so the caller gets an object rather
            // than null.
            return orderLoyalty ?? new LoyaltyResult();
        }

        /// <summary>
        /// Returns null for an unknown id, which the callers turn into an order-not-found response.
        /// </summary>
        private WaiterServer.Domain.Models.PluginOrder TryGetOrder(Guid orderId)
        {
            return _ordersCache.TryGet(orderId);
        }
    }
}
