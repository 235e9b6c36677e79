/*
 * Provides the baseline loyalty system, which links guests from the local client repository to
 * orders and reports no loyalty data. Check-in resolves a scanned value to a client through
 * FindClient, then links it through an order editor created per call from the factory. Uncheck-in
 * unlinks the client in the same way. The loyalty, payment-limit and payment-type queries return
 * empty results for subclasses to override.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.Exceptions;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Application.LoyaltySystems.Brd
{
    [Transient]
    public class BrdLoyaltySystem : ILoyaltySystem
    {
        protected readonly IClientRepository _clientService;
        protected readonly IOrderEditorFactory _orderEditorFactory;
        protected ILogger _logger = LogHost.GetLogger<BrdLoyaltySystem>();

        public BrdLoyaltySystem(IClientRepository clientService, IOrderEditorFactory orderEditorFactory)
        {
            _clientService = clientService;
            _orderEditorFactory = orderEditorFactory;
        }

        public virtual Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            // An unknown value is a hard failure here: ClientNotFoundException carries the scanned
            // value back to the caller and nothing is linked.
            var client = FindClient(scannedValue) ?? throw new ClientNotFoundException(scannedValue);
            return LinkClient(order, client, credentials);
        }

        protected IClient? FindClient(string value)
        {
            var client = _clientService.GetByCard(value);
            if (client is null)
            {
                // The card lookup runs first, and the phone lookup is tried only for values of at
                // least 11 characters. A 5-character scan that misses as a card returns null
                // without a phone lookup, while an 11-character one is also tried as a phone.
                if (value.Length < 11) return null;

                client = _clientService.GetByPhone(value);
            }

            return client;
        }

        /// <summary>
        /// Overridable hook shared by Checkin and subclasses; each call builds a fresh editor from
        /// the order and the waiter credentials.
        /// </summary>
        protected virtual Task LinkClient(PluginOrder order, IClient client, ICredentials credentials)
        {
            _orderEditorFactory.Create(order, credentials).LinkClient(client);
            return Task.CompletedTask;
        }

        public virtual Task<ClientLoyalty> GetClientLoyalty(PluginOrder order) =>
            Task.FromResult(new ClientLoyalty(new WaiterLoyaltyResult(new LoyaltyResult(), Array.Empty<ClientWallet>()), null));

        public virtual Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order) =>
            Task.FromResult(new PaymentLimitsResponseDto());

        public Task Uncheckin(PluginOrder order, ICredentials credentials)
        {
            _logger.LogInformation("Guest uncheck-in. Order '{orderId}'.", order.Id);
            _orderEditorFactory.Create(order, credentials).UnlinkClient();

            return Task.CompletedTask;
        }

        public virtual Task<LoyaltyResult?> GetOrderLoyalty(Guid orderId) => Task.FromResult<LoyaltyResult?>(null);

        public virtual IEnumerable<PaymentType> GetPaymentTypes() => Enumerable.Empty<PaymentType>();
    }
}
