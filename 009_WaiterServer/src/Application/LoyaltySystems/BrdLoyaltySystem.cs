using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.Exceptions;
using Waiter.Shared.Dto;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Application.LoyaltySystems
{
    [Transient]
    public class BrdLoyaltySystem : ILoyaltySystem
    {
        protected readonly IClientService _clientService;
        private readonly IOrderEditor _orderEditor;
        private readonly IOrderCache _ordersCache;
        private readonly ILogger<BrdLoyaltySystem> _logger = LogHost.GetLogger<BrdLoyaltySystem>();

        public BrdLoyaltySystem(IClientService clientService, IOrderEditor orderEditor, IOrderCache ordersCache)
        {
            _clientService = clientService;
            _orderEditor = orderEditor;
            _ordersCache = ordersCache;
        }

        public virtual Task Checkin(Guid orderId, string scannedValue, ICredentials credentials)
        {
            // An unknown value is treated as a failure here. The subclasses handle it in their own
            // ways.
            var client = FindClient(scannedValue) ?? throw new ClientNotFoundException(scannedValue);
            LinkClient(orderId, client, credentials);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The card is searched first. Phone search runs only when no card matches and the value
        /// has at least 11 characters. For example, a 10-character value that matches no card
        /// returns null without a phone lookup.
        /// </summary>
        protected ClientV2? FindClient(string value)
        {
            var client = _clientService.SearchByCard(value);
            if (client is null)
            {
                if (value.Length < 11) return null;

                client = _clientService.SearchByPhone(value);
            }

            return client;
        }

        /// <summary>
        /// Subclasses override this to push the order to another system after the local link is
        /// made.
        /// </summary>
        protected virtual Task LinkClient(Guid orderId, ClientV2 client, ICredentials credentials)
        {
            var order = _ordersCache.Find(orderId);
            _orderEditor.LinkClient(order, client.Id, credentials);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The defaults return empty results. Subclasses that talk to a loyalty service replace
        /// them.
        /// </summary>
        public virtual Task<WaiterLoyaltyResult> GetLoyalty(Guid orderId) => 
            Task.FromResult(new WaiterLoyaltyResult());

        public virtual Task<PaymentLimitsResponseDto> GetPaymentLimits(Guid orderId) =>
            Task.FromResult(new PaymentLimitsResponseDto());

        public Task Uncheckin(Guid orderId, ICredentials credentials)
        {
            _logger.LogInformation("Guest uncheck-in. Order '{orderId}'.", orderId);
            var order = _ordersCache.Find(orderId);
            _orderEditor.UnlinkClient(order, credentials);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Null means this system computes no loyalty result for the order.
        /// </summary>
        public virtual Task<LoyaltyResult?> GetLoyaltyForOrder(Guid orderId) => Task.FromResult<LoyaltyResult?>(null);
    }
}
