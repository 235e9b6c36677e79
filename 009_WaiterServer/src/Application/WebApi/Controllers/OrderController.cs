/*
 * Exposes order operations over HTTP with Nancy. Each action looks the order up in the order cache
 * by id and hands the query or change to the order editor with the current user's credentials. It
 * then returns an already completed task. The guest bill comes back as JSON, table changes and
 * item moves answer 200 OK, and the other changes answer 204 No Content.
 */
using System;
using System.Threading.Tasks;
using Nancy;
using WaiterServer.Application.Orders;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using WaiterServer.Infrastructure.Orders;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.WebApi.Controllers
{
    public class OrderController : PluginController
    {
        private readonly IOrderCache _orderCache;
        private readonly IOrderEditor _orderEditor;

        public OrderController(IOrderCache ordersCache,
            IOrderEditor orderEditor)
        {
            _orderCache = ordersCache;
            _orderEditor = orderEditor;
        }

        /// <summary>
        /// terminalWidth is passed through to the editor along with the order, and the returned
        /// bill text is wrapped in GuestBillDto as JSON.
        /// </summary>
        public Task<Response> GetGuestBill(Guid id, int terminalWidth)
        {
            var order = _orderCache.Find(id);
            var guestBill = _orderEditor.GetGuestBill(order, Context.CurrentUser.GetCredentials(), terminalWidth);
            return AsJson(new GuestBillDto { GuestBillValue = guestBill }).AsTask();
        }

        public Task<Response> ChangeTable(Guid orderId, ChangeOrderTableRequestDto dto)
        {
            var order = _orderCache.Find(orderId);
            _orderEditor.ChangeTable(order, dto.Id, Context.CurrentUser.GetCredentials());
            // The status code is turned into a Response by Nancy's implicit conversion, giving 200
            // with no body, unlike the 204 actions.
            return Task.FromResult((Response)HttpStatusCode.OK);
        }

        public Task<Response> PrintGuestBill(Guid orderId)
        {
            var order = _orderCache.Find(orderId);
            _orderEditor.PrintGuestBill(order, Context.CurrentUser.GetCredentials());
            return NoContent().AsTask();
        }

        public Task<Response> CancelGuestBill(Guid orderId)
        {
            var order = _orderCache.Find(orderId);
            _orderEditor.CancelGuestBill(order, Context.CurrentUser.GetCredentials());
            return NoContent().AsTask();
        }

        public Task<Response> MoveOrderItems(Guid orderId, MoveOrderItemsRequestDto dto)
        {
            // An empty source order id is rejected with 400 before any cache lookup; the route's
            // orderId is the target and dto.SourceOrder the source, so items move into the routed
            // order.
            if (dto.SourceOrder == default)
            {
                return BadRequest("Invalid sourceOrder Id.").AsTask();
            }

            var targetOrder = _orderCache.Find(orderId);
            var sourceOrder = _orderCache.Find(dto.SourceOrder);
            _orderEditor.MoveOrderItems(
                sourceOrder, targetOrder, dto.Items,
                Context.CurrentUser.GetCredentials());

            return Task.FromResult((Response)HttpStatusCode.OK);
        }

        public Task<Response> SplitOrderItem(Guid orderId, Guid orderItemId, decimal amount)
        {
            var order = _orderCache.Find(orderId);
            // The decimal amount and the item id go to the editor unchanged, so any split rules
            // are applied there.
            _orderEditor.SplitOrderItem(order, orderItemId, amount, Context.CurrentUser.GetCredentials());
            return NoContent().AsTask();
        }

        /// <summary>
        /// All deletion details arrive as one OrderItemsDeletion object that is passed straight to
        /// the editor.
        /// </summary>
        public Task<Response> DeteleOrderItems(Guid orderId, Waiter.Shared.Domain.Food.OrderItemsDeletion orderItemsDeletion)
        {
            var order = _orderCache.Find(orderId);
            _orderEditor.DeleteOrderItems(order, orderItemsDeletion, Context.CurrentUser.GetCredentials());
            return NoContent().AsTask();
        }
    }
}
