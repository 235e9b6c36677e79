/*
 * Serves order endpoints by looking the order up in the order cache by id, then passing it to a
 * factory or to the order editor. GetOrder converts the cached order into the shared Order model.
 * The split-state and split calls hand the order to the editor and wrap its answer in response
 * DTOs. MixOrderItems forwards two item ids with the caller's credentials and answers 204 No
 * Content. Each method does its work synchronously and returns an already completed task.
 */
using System;
using System.Threading.Tasks;
using Nancy;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Orders;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using Waiter.Shared.Domain;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.WebApi.V1.Orders
{
    /// <inheritdoc />
    public class OrdersControllerV1 : PluginController
    {
        private readonly IOrderCache _orderCache;
        private readonly IOrderEditor _orderEditor;

        /// <inheritdoc />
        public OrdersControllerV1(
            IOrderCache orderCache,
            IOrderEditor orderEditor)
        { 
            _orderCache = orderCache;
            _orderEditor = orderEditor;
        }

        public Task<Order> GetOrder(Guid guid)
        {
            var frontOrder = _orderCache.Find(guid);
            return Task.FromResult(OrderFactory.Create(frontOrder));
        }

        /// <summary>
        /// Gets order split state.
        /// </summary>
        /// <param name="orderId">Order id.</param>
        public Task<Response> GetOrderSplitState(Guid orderId)
        {
            var cachedOrder = _orderCache.Find(orderId);
            // The requirement concerns splitting before payment and is returned with status 200.
            var requirement = _orderEditor.GetOrderBeforePaymentSplitRequirement(cachedOrder);
            return AsJson(new OrderSplitStateResponseDto(requirement), HttpStatusCode.OK).AsTask();
        }

        /// <summary>
        /// Splits order.
        /// </summary>
        /// <param name="orderId">Order ID.</param>
        public Task<Response> SplitOrder(Guid orderId)
        {
            var cachedOrder = _orderCache.Find(orderId);
            // Splitting runs under the credentials of the user attached to the current Nancy
            // context.
            var resultSplit =
                _orderEditor.SplitOrderBetweenCashRegisteres(cachedOrder, Context.CurrentUser.GetCredentials());

            return AsJson(new OrderSplitResponseDto(resultSplit), HttpStatusCode.OK).AsTask();
        }

        public Task<Response> MixOrderItems(Guid orderId, Guid itemId, MixOrderItemsRequestDto mixOrderItemsRequestDto)
        {
            var cachedOrder = _orderCache.Find(orderId);
            // The item given by itemId is paired with the one named by ConsecutiveItemId from the
            // request body.
            _orderEditor.MixOrderItems(
                cachedOrder,
                itemId,
                mixOrderItemsRequestDto.ConsecutiveItemId,
                Context.CurrentUser.GetCredentials());
            
            return NoContent().AsTask();
        }

    }

}
