/*
 * Loads an order for the client as a LoadOrderDto that pairs the cached order with the current
 * stop list. The card lookup searches clients by card number suffix and takes the first match. It
 * then scans the order cache for the first order whose customer list contains that client and
 * reuses GetOrder to build the result. A missing client or order is reported by a
 * NotFoundException, never by a null result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Search;
using WaiterServer.Application.Factories;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;
using Waiter.Shared.Dto;
using Waiter.Shared.Domain.Exceptions;

namespace WaiterServer.Application.Orders
{
    [Transient(typeof(IOrderReader))]
    public class OrderReader : IOrderReader
    {
        private readonly IOrderCache _ordersCache;
        private readonly IOperationService _operations;

        private readonly ILogger<OrderReader> _logger = LogHost.GetLogger<OrderReader>();

        public OrderReader(IOrderCache ordersCache, IOperationService operations)
        {
            _ordersCache = ordersCache;
            _operations = operations;
        }

        public async Task<LoadOrderDto> GetOrderByCilentCard(string clientCardNumber)
        {
            _logger.LogInformation($"Trying to find guest for card number '{clientCardNumber}'");

            // With an EndsWith search a partial card number can match several clients; only the
            // first one returned is used.
            var foundClient =
                _operations
                    .SearchClients(clientCardNumber, SearchType.EndsWith, ClientFields.Discount)
                    .FirstOrDefault();

            if (foundClient != null)
            {
                _logger.LogInformation($"Guest found for card numer '{clientCardNumber}': '{foundClient.Name} {foundClient.Surname}' ({foundClient.Id})");

                // Only orders already in the cache are searched, and if several list the client,
                // the first one found wins.
                var order =
                    _ordersCache
                        .Orders
                        .FirstOrDefault(x => x.FrontOrder.CustomerIds.Contains(foundClient.Id))
                        ?.FrontOrder;

                if (order != null)
                {
                    _logger.LogInformation($"Order #{order.Number} ({order.Id}) found for guest {foundClient.Id}.");
                    return await GetOrder(order.Id);
                }

                _logger.LogInformation($"No order found for guest {foundClient.Id}");
                // The client was found but has no cached order, which is reported separately from
                // the unknown-card case below.
                throw new NotFoundException("Order not found.");
            }

            _logger.LogInformation($"No guest found for card number {clientCardNumber}");

            throw new NotFoundException($"No client found for '{clientCardNumber}'.");
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task; each stop-list entry pairs a
        /// product id with its remaining amount as reported by the operation service.
        /// </summary>
        public Task<LoadOrderDto> GetOrder(Guid id)
        {
            var order = _ordersCache.Find(id);
            return Task.FromResult(new LoadOrderDto
            {
                Order = OrderFactory.Create(order),
                Stoplist = _operations.GetProductsRemainingAmounts().Select(x => new Waiter.Shared.Domain.Food.StopListProduct(x.Key.Id, x.Value)).ToList()
            });
        }
    }
}
