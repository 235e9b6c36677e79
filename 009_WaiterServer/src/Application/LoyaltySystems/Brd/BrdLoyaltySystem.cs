using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.Exceptions;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.LoyaltySystems.Brd
{
    /// <summary>
    /// The front's own guest base: a scanned card or phone is looked up among the front's clients
    /// and linked to the order. Computes no loyalty of its own; the subclasses that talk to a
    /// loyalty service replace the defaults.
    /// </summary>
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

        /// <summary>
        /// An unknown value is a failure here; the subclasses handle it in their own ways.
        /// </summary>
        public virtual Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            var client = FindClient(scannedValue) ?? throw new ClientNotFoundException(scannedValue);
            _orderEditorFactory.Create(order, credentials).LinkClient(client);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The card is searched first; the phone only when no card matches and the value has at
        /// least 11 characters.
        /// </summary>
        protected IClient? FindClient(string value)
        {
            var client = _clientService.GetByCard(value);
            if (client is null && value.Length >= 11)
                client = _clientService.GetByPhone(value);
            return client;
        }

        public Task Uncheckin(PluginOrder order, ICredentials credentials)
        {
            _logger.LogInformation("Guest uncheck-in. Order '{orderId}'.", order.Id);
            _orderEditorFactory.Create(order, credentials).UnlinkClient();
            return Task.CompletedTask;
        }

        public virtual Task<ClientLoyalty> GetClientLoyalty(PluginOrder order) =>
            Task.FromResult(new ClientLoyalty(new WaiterLoyaltyResult(new LoyaltyResult(), Array.Empty<ClientWallet>()), null));

        public virtual Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order) =>
            Task.FromResult(new PaymentLimitsResponseDto());

        public virtual Task<LoyaltyResult?> GetOrderLoyalty(Guid orderId) => Task.FromResult<LoyaltyResult?>(null);

        public virtual IEnumerable<PaymentType> GetPaymentTypes() => Enumerable.Empty<PaymentType>();
    }
}
