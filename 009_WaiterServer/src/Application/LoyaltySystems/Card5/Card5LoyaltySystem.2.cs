/*
 * Links clients to orders and reads loyalty data through a Card5 POS server, extending the Brd
 * loyalty base class. Check-in resolves a scanned value to a local client, or fetches the client
 * from the POS server and stores it locally. It then attaches the client to the order through an
 * order editor and asks the server to update that order. The loyalty query runs an order update
 * and a wallet lookup at the same time and merges both results. Payment limits are saved on the
 * order before they are summed per program type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WaiterServer.Domain.Services.ClientService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.LoyaltySystems.Brd;
using WaiterServer.Application.Orders;
using WaiterServer.Attributes;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.LoyaltySystems.Card5
{
    [Transient]
    public class Card5LoyaltySystem : BrdLoyaltySystem
    {
        /// <summary>
        /// Used for client lookup, order updates, wallet reads and payment limits; every server
        /// call in this class goes through it.
        /// </summary>
        private readonly ICard5PosServer _posServer;

        /// <summary>
        /// Only used by GetPaymentLimits, to store the fetched wallets on the order and push the
        /// change.
        /// </summary>
        private readonly IOperationService _operations;

        private readonly ILogger<Card5LoyaltySystem> _logger;

        public Card5LoyaltySystem(
            ICard5PosServer posServer,
            IOrderEditorFactory orderEditorFactory,
            IClientRepository clientService,
            IOperationService operations): base(clientService, orderEditorFactory)
        {
            _posServer = posServer;
            _operations = operations;
            _logger = LogHost.GetLogger<Card5LoyaltySystem>();
        }

        /// <summary>
        /// Resolution order is local client by scanned value, then POS server lookup. If the server
        /// also returns null, nothing is linked and the method completes without error.
        /// </summary>
        public override async Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            var credential = FindClient(scannedValue);

            if (credential == null)
            {
                var client = await _posServer
                    .FindClient(scannedValue)
                    .ConfigureAwait(false);

                if (client != null)
                {
                    // A local client with the server client's phone is reused before a new one is
                    // created. A client already stored under that phone is therefore not
                    // duplicated when it is scanned by another value.
                    var clientCredential = FindClient(client.Phone) ??
                                           _clientService.Create(client.FirstName, client.SecondName, client.Phone, client.CardNumber, credentials);

                    await LinkClient(order, clientCredential, credentials).ConfigureAwait(false);
                }
            }
            else
            {
                await LinkClient(order, credential, credentials).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The link is made on the local order first, then the server update task is returned. Its
        /// LoyaltyResult is dropped because the method is typed as a plain Task.
        /// </summary>
        private Task LinkClient(PluginOrder order, IClient client, ICredentials credentials)
        {
            _orderEditorFactory.Create(order, credentials).LinkClientOrDiscountCard(client);

            return _posServer.UpdateOrder(order.Id);
        }

        /// <summary>
        /// Wallets are copied into new ClientWallet instances holding only Id, Name and Balance.
        /// The second ClientLoyalty argument is always null here.
        /// </summary>
        public override async Task<ClientLoyalty> GetClientLoyalty(PluginOrder order)
        {
            _logger.LogInformation("Collecting loyalty for orderId '{id}'.", order.Id);

            var (cachedWallets, loyaltyResult) = await GetLoyaltyFromPos(order).ConfigureAwait(false);

            var waiterLoyaltyResult = new WaiterLoyaltyResult(
                loyaltyResult,
                cachedWallets.Select(x => new ClientWallet(x.Id, x.Name, x.Balance)).ToList()
            );
            return new ClientLoyalty(waiterLoyaltyResult, null);
        }

        /// <summary>
        /// Both calls are started before anything is awaited, so they run concurrently. Awaiting
        /// WhenAll rethrows a failure from either one.
        /// </summary>
        private async Task<(List<ClientWallet>, LoyaltyResult)> GetLoyaltyFromPos(PluginOrder order)
        {
            var updatingOrder = _posServer.UpdateOrder(order.Id);
            var gettingClientWallets = GetClientWallets(order);

            await Task.WhenAll(gettingClientWallets, updatingOrder).ConfigureAwait(false);

            // Both tasks have completed at this point, so reading Result does not block.
            return (gettingClientWallets.Result, updatingOrder.Result);
        }

        /// <summary>
        /// Throws when no client is linked, or when the client has neither a phone nor a card
        /// number. The first phone wins over the card: a client with phones [P1, P2] and card C is
        /// looked up by P1, and only a client with no phones falls back to C.
        /// </summary>
        private async Task<List<ClientWallet>> GetClientWallets(PluginOrder order)
        {
            var client = order.GetClient() ?? throw new Exception($"No Client linked to order {order.Id}.");

            var number = client.Phones.FirstOrDefault()?.Value
                         ?? client.CardNumber
                         ?? throw new InvalidOperationException($"No phone or card for client {client.Id}.");

            return (await _posServer.GetWallets(number).ConfigureAwait(false)).UserWallets;
        }

        public override async Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order)
        {
            var wallets = await _posServer.GetPaymentLimits(order.Id).ConfigureAwait(false);

            // The wallets are stored and the order is pushed before the sums are built, so the
            // order holds the same wallets that the response reports.
            _operations.SaveCardWallets(wallets, order);
            order.ForceUpdate(_operations);

            // Bonus-program and money-program wallets are totaled separately. Each total goes
            // through the extension with the wallet's MaxPayment and the order's ResultSum.
            // Wallets of any other program type count toward neither sum.
            return new PaymentLimitsResponseDto
            {
                BonusSum = wallets
                    .Where(x => x.ProgramType == ProgramType.Bonus)
                    .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum),
                DepositSum = wallets
                    .Where(x => x.ProgramType == ProgramType.Money)
                    .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum)
            };
        }

        /// <summary>
        /// Returns the server's result directly and does not touch the local order object.
        /// </summary>
        public override async Task<LoyaltyResult> GetOrderLoyalty(Guid orderId)
        {
            return await _posServer.UpdateOrder(orderId).ConfigureAwait(false);
        }
    }
}
