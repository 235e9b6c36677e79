/*
 * Extends the baseline loyalty system with a Card5 POS server, so guests unknown locally can be
 * looked up remotely, and orders are pushed to that server after linking. Loyalty and
 * payment-limit queries call the POS server for the order held in the order cache. Payment-limit
 * wallets are also saved through the operation service and written back to the front order.
 * Card5Client carries the guest fields taken from the server's authorization or card responses and
 * feeds local client creation.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain;
using Waiter.Shared.Dto;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.Integrations.Card5.Responses;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Exceptions;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Mediatr;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Application.LoyaltySystems
{
    [Transient]
    public class Card5LoyaltySystem : BrdLoyaltySystem
    {
        private readonly IOrderCache _ordersCache;
        private readonly ICard5PosServer _posServer;
        private readonly IOperationService _operations;
        private readonly ILogger<Card5LoyaltySystem> _logger = LogHost.GetLogger<Card5LoyaltySystem>();

        public Card5LoyaltySystem(IOrderCache ordersCache, ICard5PosServer posServer, IOrderEditor orderEditor,
            IClientService clientService, IOperationService operations)
            : base(clientService, orderEditor, ordersCache)
        {
            _ordersCache = ordersCache;
            _posServer = posServer;
            _operations = operations;
        }

        public override async Task Checkin(Guid orderId, string scannedValue, ICredentials credentials)
        {
            // A local match by card or phone wins, and the POS server is asked only when that
            // fails. If the server knows nothing either, check-in ends without linking and without
            // an error.
            var client = FindClient(scannedValue);

            if (client is null)
            {
                var card5Client = await _posServer.FindClient(scannedValue).ConfigureAwait(false);
                if (card5Client is not null)
                {
                    // The remote client is first matched locally by its phone, so a guest already
                    // stored under that phone is reused rather than duplicated. Otherwise a local
                    // client is created from the Card5 data.
                    client = (FindClient(card5Client.Phone) ?? _clientService.Create(card5Client.FirstName, card5Client.SecondName, card5Client.Phone, card5Client.CardNumber, credentials))!;
                    await LinkClient(orderId, client, credentials).ConfigureAwait(false);
                }
            }
            else
            {
                await LinkClient(orderId, client, credentials).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Base linking runs first, then the POS server receives the order, so it sees the order
        /// with the guest already attached.
        /// </summary>
        protected override async Task LinkClient(Guid orderId, ClientV2 client, ICredentials credentials)
        {
            await base.LinkClient(orderId, client, credentials).ConfigureAwait(false);
            await _posServer.UpdateOrder(orderId).ConfigureAwait(false);
        }

        public override async Task<WaiterLoyaltyResult> GetLoyalty(Guid orderId)
        {
            _logger.LogInformation("Collecting loyalty for order '{id}'.", orderId);
            // The order update is started here but awaited last, so it runs while the wallets are
            // fetched.
            var updatingOrder = _posServer.UpdateOrder(orderId);
            var client = Client2Factory.GetAndCreate(_ordersCache.Find(orderId).Client!.Value);
            // Wallets are looked up by phone, falling back to the card number; a client with
            // neither makes the call throw.
            var user = await _posServer.GetWallets(client.Phone ?? client.Card ?? throw new InvalidOperationException($"No phone or card for client {client.Id}."))
                .ConfigureAwait(false);

            return new WaiterLoyaltyResult(await updatingOrder.ConfigureAwait(false), user.UserWallets.Select(x => new ClientWallet(x.Id, x.Name, x.Balance)));
        }

        public override async Task<PaymentLimitsResponseDto> GetPaymentLimits(Guid orderId)
        {
            var wallets = await _posServer.GetPaymentLimits(orderId).ConfigureAwait(false);
            var order = _ordersCache.Find(orderId);
            // Wallets are saved and the front order refreshed first; the sums below then read
            // FrontOrder.ResultSum.
            _operations.SaveCardWallets(wallets, order);
            order.UpdateFrontOrder(_operations);
            // Bonus-program wallets make up BonusSum and money-program wallets make up DepositSum.
            // Each is reduced from the wallets' MaxPayment values, with the order's ResultSum
            // passed as the bound.
            return new PaymentLimitsResponseDto
            {
                BonusSum = wallets
                    .Where(x => x.ProgramType == Integrations.Card5.Entities.ProgramType.Bonus)
                    .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder!.ResultSum),
                DepositSum = wallets
                    .Where(x => x.ProgramType == Integrations.Card5.Entities.ProgramType.Money)
                    .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder!.ResultSum)
            };
        }

        public override Task<LoyaltyResult?> GetLoyaltyForOrder(Guid orderId) =>
            _posServer.UpdateOrder(orderId);
    }

    public class Card5Client
    {
        public string? FirstName { get; set; }
        public string? SecondName { get; set; }
        public string? Phone { get; set; }
        public string? CardNumber { get; set; }

        public Card5Client() { }

        public Card5Client(AuthorizeResult authorizeResult)
        {
            FirstName = authorizeResult.UserData.Name;
            SecondName = authorizeResult.UserData.LastName;
            Phone = authorizeResult.UserData.Phone;
            CardNumber = authorizeResult.CardNumber;
        }

        /// <summary>
        /// This response supplies no card number, so CardNumber stays null.
        /// </summary>
        public Card5Client(CardAdvancedResult cardAdvancedResult)
        {
            FirstName = cardAdvancedResult.FirstName;
            SecondName = cardAdvancedResult.LastName;
            Phone = cardAdvancedResult.Phone;
        }
    }
}
