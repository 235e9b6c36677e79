/*
 * Serves the V2 order operations by delegating creation to the order creator and reading orders
 * from the repository, unwrapping each stored entry to its Order. Lookup by client card takes one
 * of two paths: when the card-on-entry external operation exists, it yields an order id that is
 * then fetched from the repository; otherwise the client is found by card and matched against the
 * customer ids of orders that have a waiter. The operation service is assigned in the constructor
 * and used by the card lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Application.Orders.OrderCreators;
using WaiterServer.Infrastructure.ExternalOperations;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Domain.Models;
using Waiter.Shared.Domain.Exceptions;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Network.DTO.OrderCreation;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2.OrdersAggregate
{
    [Transient(typeof(IOrdersControllerV2Service))]
    public partial class OrdersControllerV2Service : IOrdersControllerV2Service
    {
        private readonly IOrderRepository _orderRepository;
        private readonly IOrderCreator _orderCreator;
        private readonly IClientRepository _clientRepository;
        private readonly ILogger<OrdersControllerV2Service> _logger;

        public OrdersControllerV2Service(
            IOrderRepository orderRepository,
            IOrderCreator orderCreator,
            IClientRepository clientRepository,
            IOperationService operationService)
        {
            _orderRepository = orderRepository;
            _orderCreator = orderCreator;
            _clientRepository = clientRepository;
            _operationService = operationService;

            _logger = LogHost.GetLogger<OrdersControllerV2Service>();
        }

        /// <summary>
        /// Returns null when the creator returns null, rather than throwing.
        /// </summary>
        public Order CreateAdditionalOrder(Guid parentOrderTableId, ICredentials credentials)
            => _orderCreator.CreateAdditionalOrder(parentOrderTableId, credentials)?.Order;

        /// <summary>
        /// The explicit cast throws InvalidCastException if the created order is not a
        /// FastFoodOrder.
        /// </summary>
        public FastFoodOrder CreateFastFoodOrder(Guid? orderTypeId, string orderName, ICredentials credentials)
            => (FastFoodOrder)_orderCreator.CreateFastFoodOrder(orderTypeId, orderName, credentials).Order;

        public Order CreateOrder(OrderDto orderToCreate, ICredentials credentials) 
            => _orderCreator.CreateOrder(orderToCreate, credentials).Order;

        public Order GetOrderByClientCard(string clientCard, Guid userId)
        {
            var cardOnEntryOperation = new CardOnEntryOperation();
            // The external operation takes precedence: when it exists, the local client lookup
            // below never runs.
            if (cardOnEntryOperation.Exist(_operationService))
            {
                _logger.LogInformation("Try find order by external provider");
                // The tuple's second element receives the host restaurant's department id.
                return FindOrderUsingExternalOperation(cardOnEntryOperation, (clientCard, _operationService.GetHostRestaurant().DepartmentId));
            }

            var client = _clientRepository.GetByCard(clientCard);
            if (client == null)
            {
                // An unknown card is an error for the caller, unlike a known client with no
                // orders, which yields null.
                throw new ClientNotFoundException(clientCard);
            }

            var orders = GetOrdersForClient(client);
            LogFoundOrder(client, orders);

            // With several matches the first is still returned, after the warning logged above;
            // with none the result is null.
            return orders.FirstOrDefault();
        }

        private Order FindOrderUsingExternalOperation(
            CardOnEntryOperation cardOnEntryOperation,
            (string clientCard, Guid userId) request)
        {
            var orderId = cardOnEntryOperation.Execute(request, _operationService);
            _logger.LogInformation($"External operation return OrderId='{orderId}'");

            // An id the repository does not hold gives a null order.
            var pluginOrder = _orderRepository.TryGet(orderId);

            return pluginOrder?.Order;
        }

        private IReadOnlyList<Order> GetOrdersForClient(IClient client)
        {
            // Orders without a waiter are skipped even when the client is among their customers.
            return _orderRepository.Orders
                .Where(x => x.FrontOrder.Waiter != null)
                .Where(x => x.FrontOrder.CustomerIds.Contains(client.Id))
                .Select(x => x.Order)
                .ToList();
        }

        private void LogFoundOrder(IClient client, IReadOnlyList<Order> orders)
        {
            // Zero or one match is logged as information, while more than one is logged as a
            // warning.
            switch (orders.Count)
            {
                case 0:
                    _logger.LogInformation(
                        "No order found for client {Name} {Surname} {Card}",
                        client.Name, client.Surname, client.CardNumber);
                    break;
                case 1:
                    _logger.LogInformation(
                        "Order {Id} found for client {Name} {Surname} {Card}",
                        orders[0].Id, client.Name, client.Surname, client.CardNumber);
                    break;
                case > 1:
                    _logger.LogWarning(
                        "{OrdersCount} orders found for client {Name} {Surname} {Card}",
                        orders.Count, client.Name, client.Surname, client.CardNumber);
                    break;
            }

        }

        public IReadOnlyList<Order> GetOrders()
        {
            return _orderRepository.Orders.Select(x => x.Order).ToList();
        }

        public IReadOnlyList<Order> GetOrdersForUser(Guid user)
        {
            return _orderRepository.GetOrdersForUser(user).Select(x => x.Order).ToList();
        }

        public IReadOnlyList<Order> GetRecentOrdersForUser(Guid userId)
        {
            return _orderRepository.GetRecentOrdersForUser(userId).Select(x => x.Order).ToList();
        }
    }
}
