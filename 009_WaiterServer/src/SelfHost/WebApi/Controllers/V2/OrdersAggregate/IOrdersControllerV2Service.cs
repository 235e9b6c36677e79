/*
 * Backs the version-2 orders controller: finding an order by client card, creating regular,
 * fast-food and additional orders under given credentials, and listing orders in full or per user.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Waiter.Shared.Domain.OrderAggregate;
using WaiterServer.Application.Organization;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2.OrdersAggregate
{
    public interface IOrdersControllerV2Service
    {
        /// <summary>
        /// Looks the order up by a client card string on behalf of the given user id.
        /// </summary>
        Order GetOrderByClientCard(string clientCard, Guid userId);
        Order CreateOrder(Waiter.Shared.Network.DTO.OrderCreation.OrderDto orderToCreate, Brarovo.Front.Api.Data.Security.ICredentials credentials);
        /// <summary>
        /// The order type id is nullable, so a fast-food order can be created without one.
        /// </summary>
        FastFoodOrder CreateFastFoodOrder(Guid? orderTypeId, string orderName, Brarovo.Front.Api.Data.Security.ICredentials credentials);
        /// <summary>Null when no open order has the table.</summary>
        Order CreateAdditionalOrder(Guid parentOrderTableId, Brarovo.Front.Api.Data.Security.ICredentials credentials);
        /// <summary>
        /// All three queries return shared-domain orders as read-only lists.
        /// </summary>
        IReadOnlyList<Order> GetOrders();
        IReadOnlyList<Order> GetOrdersForUser(Guid user);
        IReadOnlyList<Order> GetRecentOrdersForUser(Guid userId);
    }
}
