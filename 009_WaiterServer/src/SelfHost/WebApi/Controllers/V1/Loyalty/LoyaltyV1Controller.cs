/*
 * Serves the loyalty sub-resources of an order under api/v1/orders/{orderId}/loyalty: reading,
 * linking and unlinking the order's client, payment limits and combo categories. Each action first
 * resolves the order through the controller service and answers with OrderNotFound when it is
 * missing, then delegates to the service. Client reads and links reply with a multipart/form-data
 * body holding a JSON loyalty part and, when present, a photo part; the other actions return plain
 * Ok or NoContent results.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Web.Http;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.ComboAggregate;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Network.DTO.CheckoutAnalyzer;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Domain.Models;
using Arbus.Network;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

using System.Net.Http;
using System.Text;
using System.Text.Json;

using Brarovo.Front.Api;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Loyalty
{
    [RoutePrefix("api/v1/orders/{orderId:guid}/loyalty")]
    public class LoyaltyV1Controller : RestApiController
    {
        private readonly ILogger<LoyaltyV1Controller> _logger;
        private ILoyaltyControllerV1Service _controllerService;

        public LoyaltyV1Controller(ILoyaltyControllerV1Service controllerService)
        {
            _controllerService = controllerService;
            // The logger comes from LogHost rather than the constructor, so the controller service
            // is the only injected dependency.
            _logger = LogHost.GetLogger<LoyaltyV1Controller>();
        }

        [Route("client")]
        [HttpGet]
        public async Task<IHttpActionResult> GetClientLoyalty([Required] Guid orderId)
        {
            PluginOrder order = _controllerService.TryGetOrder(orderId);

            // An unknown order gives the not-found result, and a known order with no linked client
            // gives 204 with no loyalty body.
            if (order is null) return OrderNotFound(orderId);

            if (!order.HasClient)
                return NoContent();

            return await GetClientLoyalty(order).ConfigureAwait(false);
        }

        [Route("client")]
        [HttpPut]
        public async Task<IHttpActionResult> LinkClient([Required] Guid orderId, [Required] string identifier)
        {
            // Blank identifiers are rejected with 400 before the order lookup, so they never reach
            // the loyalty system.
            if (string.IsNullOrWhiteSpace(identifier)) return BadRequest("Client identifier cannot be null or white space.");

            PluginOrder order = TryGetOrder(orderId);


            if (order is null) return OrderNotFound(orderId);

            return await LinkClient(_controllerService, identifier, order).ConfigureAwait(false);
        }

        private async Task<IHttpActionResult> LinkClient(ILoyaltyControllerV1Service controllerService, string identifier, PluginOrder order)
        {
            // The calling user's credentials go to the check-in. If the service throws because no
            // client ended up linked, the exception leaves this action unhandled.
            var clientLoyalty = await controllerService.LinkClient(order, identifier, User.Credentials).ConfigureAwait(false);

            return CreateResponse(clientLoyalty);
        }

        private async Task<IHttpActionResult> GetClientLoyalty(PluginOrder order)
        {
            var clientLoyalty = await _controllerService.GetClientLoyalty(order).ConfigureAwait(false);

            return CreateResponse(clientLoyalty);
        }

        private IHttpActionResult CreateResponse(ClientLoyalty clientLoyalty)
        {
            // The response is built by hand so that the multipart content can be set as its body
            // instead of a negotiated object.
            var response = Request.CreateResponse(HttpStatusCode.OK);

            response.Content = CreateMultipartContentForLoyalty(clientLoyalty);

            return ResponseMessage(response);
        }

        /// <summary>
        /// The loyalty part is always added first and the photo part second. The photo part is left
        /// out when ClientPhoto is null, so readers must treat it as optional.
        /// </summary>
        public static MultipartFormDataContent CreateMultipartContentForLoyalty(ClientLoyalty clientLoyalty)
        {
            var formData = new MultipartFormDataContent();

            AddLoyaltyResult(formData, clientLoyalty.LoyaltyResult);

            AddPhoto(formData, clientLoyalty.ClientPhoto);

            return formData;
        }

        private static void AddPhoto(MultipartFormDataContent formData, byte[] clientPhoto)
        {
            if (clientPhoto is null) return;

            // The raw bytes go under the form name photo without a content type header of their
            // own.
            var content = new ByteArrayContent(clientPhoto);
            formData.Add(content, "photo");
        }

        private static void AddLoyaltyResult(MultipartFormDataContent formData, WaiterLoyaltyResult loyaltyResult)
        {
            // The result is serialized with the shared GlobalJsonSerializerOptions and sent as
            // UTF-8 application/json under the form name loyalty.
            var content = new StringContent(JsonSerializer.Serialize(loyaltyResult, GlobalJsonSerializerOptions.Options), Encoding.UTF8, "application/json");
            formData.Add(content, "loyalty");
        }

        [Route("client")]
        [HttpDelete]
        public async Task<IHttpActionResult> UnlinkClient([Required] Guid orderId)
        {
            PluginOrder order = _controllerService.TryGetOrder(orderId);

            if (order is null) return OrderNotFound(orderId);

            return await UnlinkClient(_controllerService, order).ConfigureAwait(false);
        }

        private async Task<IHttpActionResult> UnlinkClient(ILoyaltyControllerV1Service controllerService, PluginOrder order)
        {
            // Any exception from the service, including a failed uncheck-in check, propagates out
            // of this method; 204 is returned only on success.
            await controllerService.UnlinkClient(order, User.Credentials).ConfigureAwait(false);
            return NoContent();
        }

        [Route("paymentLimits")]
        [HttpGet]
        public async Task<IHttpActionResult> GetPaymentLimits([Required] Guid orderId)
        {
            PluginOrder order = _controllerService.TryGetOrder(orderId);

            if (order is null)
            {
                return OrderNotFound(orderId);
            }

            PaymentLimitsResponseDto paymentLimits = await this._controllerService.GetPaymentLimits(order);

            // The bonus and deposit sums are logged as structured values before the limits are
            // returned as OK.
            _logger.LogInformation("Bonus limit: {bonus}, Deposit limit: {value}", paymentLimits.BonusSum, paymentLimits.DepositSum);

            return Ok(paymentLimits);
        }

        [Route("combo")]
        [HttpGet]
        public async Task<IHttpActionResult> GetCombo([Required] Guid orderId)
        {
            PluginOrder order = TryGetOrder(orderId);

            if (order is null) return OrderNotFound(orderId);

            // Only the order is used to look up combos, and the list is returned as the service
            // gives it.
            IReadOnlyList<ComboCategory> comboCategories = await _controllerService.GetComboForOrder(order).ConfigureAwait(false);

            return Ok(comboCategories);
        }

        /// <summary>
        /// Passes the lookup straight to the service and returns null for an unknown order.
        /// </summary>
        private PluginOrder TryGetOrder(Guid orderId)
        {
            var order = _controllerService.TryGetOrder(orderId);
            return order;
        }
    }
}
