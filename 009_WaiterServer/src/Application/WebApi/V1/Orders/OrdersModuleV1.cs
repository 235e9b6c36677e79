/*
 * Routes order requests under api/v1/orders/{orderId:guid}. The guid constraint keeps non-Guid ids
 * from matching, so the Guid parsing in each handler gets a well-formed value.
 */
using Microsoft.Extensions.Primitives;
using Nancy;
using System;
using Waiter.Shared.Dto;
using WaiterServer.Application.WebApi.Modules;
using Order = Waiter.Shared.Domain.Order;

namespace WaiterServer.Application.WebApi.V1.Orders
{
    public class OrdersModuleV1 : SecureNancyModule<OrdersControllerV1>
    {
        public OrdersModuleV1(IServiceProvider services)
            : base(services, "api/v1/orders/{orderId:guid}")
        {
            Get[string.Empty, true] = (p, ct) => HandleRequest<Order>(x => x.GetOrder(new Guid(p.orderId)));
            Get["split", true] = (p, ct) => HandleRequest<Response>(x => x.GetOrderSplitState(new Guid(p.orderId)));
            Post["split", true] = (p, ct) => HandleRequest<Response>(x => x.SplitOrder(new Guid(p.orderId)));
            // Mixing takes both the order id and an order item id from the route, plus a
            // MixOrderItemsRequestDto read from the request body.
            Put["items/{orderItemId:guid}/mix", true] = (p, ct) => HandleRequest<Response>(
                x => x.MixOrderItems(new Guid(p.orderId), new Guid(p.orderItemId), FromBody<MixOrderItemsRequestDto>()));
        }
    }
}
