/*
 * Maps HTTP routes for a single order onto OrderController actions through the secured base
 * module's HandleRequest. Each async handler converts route, body or query values and passes them,
 * with the order id, to one controller method.
 */
using System;
using System.Globalization;
using Microsoft.Extensions.Options;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.ModelBinding;
using Waiter.Shared.Dto;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules
{
    public class OrderModule : SecureNancyModule<OrderController>
    {
        /// <summary>
        /// Every route below is relative to this prefix, so a request matches only when the orderId
        /// segment is a GUID.
        /// </summary>
        public OrderModule(IServiceProvider services) : base(services, "api/orders/{orderId:guid}/")
        {
            Patch[@"guestBill", true] = async (p, ct) =>
                await HandleRequest(x => x.PrintGuestBill((Guid)p.orderId));
            Delete[@"guestBill", true] = async (p, ct) =>
                await HandleRequest(x => x.CancelGuestBill((Guid)p.orderId));
            // The terminalWidth segment has no type constraint and is cast to int when the handler
            // runs.
            Get[@"guestBill/{terminalWidth}", true] = async (p, ct) =>
                await HandleRequest(x => x.GetGuestBill((Guid)p.orderId, (int)p.terminalWidth));
            Put[@"table", true] = async (p, ct) =>
                await HandleRequest(x => x.ChangeTable((Guid)p.orderId, this.FromBody<ChangeOrderTableRequestDto>()));

            Patch[@"items", true] = async (p, ct) =>
                await HandleRequest(x => x.MoveOrderItems((Guid)p.orderId, this.FromBody<MoveOrderItemsRequestDto>()));
            Delete[@"items", true] = async (p, ct) =>
                await HandleRequest(x => x.DeteleOrderItems((Guid)p.orderId, this.FromBody<Waiter.Shared.Domain.Food.OrderItemsDeletion>()));
            Patch[@"items/{itemId:guid}/split", true] = async (p, ct) =>
                await HandleRequest(x =>
                    x.SplitOrderItem(
                        (Guid)p.orderId, 
                        (Guid)p.itemId,
                        decimal.Parse((string)Request.Query["amount"], CultureInfo.InvariantCulture)));
        }
    }
}
