/*
 * Connects waiter orders to an external loyalty POS server. A scanned value is looked up first
 * among local clients, then on the POS server; a POS client is matched locally by phone or
 * created, then linked to the order, and the order is pushed to the POS. Loyalty requests run a
 * POS order update and a wallet query in parallel and merge the results. Payment limits are
 * fetched per order, saved through the operation service and split into bonus and deposit sums.
 * The client repository, order editor factory and logger are inherited fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;

using Waiter.Shared.Domain;
using Waiter.Shared.Network.DTO;

using WaiterServer.Application.Extensions;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.LoyaltySystems.Brd;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.LoyaltySystems.Card5
{
    [Transient]
    public class Card5LoyaltySystem : BrdLoyaltySystem
    {
        private readonly ICard5PosServer _posServer;
        private readonly IOperationService _operations;

        public Card5LoyaltySystem(
            ICard5PosServer posServer,
            IOrderEditorFactory orderEditorFactory,
            IClientRepository clientService,
            IOperationService operations)
            : base(clientService, orderEditorFactory)
        {
            _posServer = posServer;
            _operations = operations;
            _logger = LogHost.GetLogger<Card5LoyaltySystem>();
        }

        // скан карты привязка клиента к счету в Card5
        public override async Task Checkin(
            PluginOrder order, string scannedValue, ICredentials credentials)
        {
            // The POS server is queried only when no local client matches the scanned value.
            var client = FindClient(scannedValue);

            if (client == null)
            {
                var card5Client = await _posServer.FindClient(scannedValue).ConfigureAwait(false);

                // If the POS server also finds no client, nothing is linked and the method returns
                // without error.
                if (card5Client != null)
                {
                    // Matching by phone reuses an existing local client whose card is unknown
                    // locally; a new client is created from the POS data only when that phone
                    // lookup also fails.
                    client = FindClient(card5Client.Phone)
                             ?? _clientService.Create(
                                 card5Client.FirstName,
                                 card5Client.SecondName,
                                 card5Client.Phone,
                                 card5Client.CardNumber,
                                 credentials);

                    await LinkClient(order, client, credentials).ConfigureAwait(false);
                }
            }
            else
            {
                await LinkClient(order, client, credentials).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Links the client through an order editor, then returns the POS update task so the server
        /// receives the order with its client attached.
        /// </summary>
        private Task LinkClient(
            PluginOrder order, Brarovo.Front.Api.Data.Brd.IClient client, ICredentials credentials)
        {
            _orderEditorFactory.Create(order, credentials).LinkClientOrDiscountCard(client);

            return _posServer.UpdateOrder(order.Id);
        }

        public override async Task<ClientLoyalty> GetClientLoyalty(PluginOrder order)
        {
            _logger.LogInformation("Collecting loyalty for orderId '{id}'.", order.Id);

            var (wallets, loyalty) = await GetLoyaltyFromPos(order).ConfigureAwait(false);

            return new ClientLoyalty(
                new WaiterLoyaltyResult(
                    loyalty, wallets.Select(x => new ClientWallet(x.Id, x.Name, x.Balance)).ToList()), null);
        }

        private async Task<(List<ClientWallet>, LoyaltyResult)> GetLoyaltyFromPos(PluginOrder order)
        {
            // Both tasks start before any await, so the order update and the wallet query run
            // concurrently.
            var updatingOrder = _posServer.UpdateOrder(order.Id);
            var gettingClientWallets = GetClientWallets(order);

            // WhenAll throws if either task faults, and once it completes the Result reads below
            // do not block.
            await Task.WhenAll(gettingClientWallets, updatingOrder).ConfigureAwait(false);

            return (gettingClientWallets.Result, updatingOrder.Result);
        }

        private async Task<List<ClientWallet>> GetClientWallets(PluginOrder order)
        {
            // A client must already be linked to the order, for example through Checkin, or this
            // throws.
            var client = order.GetClient() ?? throw new Exception($"No Client linked to order {order.Id}.");

            // The first phone number is preferred. A client with no phones but a card number is
            // looked up by that card number.
            var phoneOrCard = client.Phones.FirstOrDefault()?.Value
                              ?? client.CardNumber
                              ?? throw new InvalidOperationException($"No phone or card for client {client.Id}.");

            return (await _posServer.GetWallets(phoneOrCard).ConfigureAwait(false)).UserWallets;
        }

        public override async Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order)
        {
            var paymentLimits = await _posServer.GetPaymentLimits(order.Id).ConfigureAwait(false);

            // The limits are stored before ForceUpdate is given the same operation service.
            _operations.SaveCardWallets(paymentLimits, order);

            order.ForceUpdate(_operations);

            // Limits are summed by program type: Bonus limits go into BonusSum and Money limits
            // into DepositSum, each passed with the order's ResultSum. Any other program type is
            // left out of both.
            return new PaymentLimitsResponseDto
            {
                BonusSum = paymentLimits
                           .Where(x => x.ProgramType == ProgramType.Bonus)
                           .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum),

                DepositSum = paymentLimits
                             .Where(x => x.ProgramType == ProgramType.Money)
                             .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum)
            };
        }

        public override async Task<LoyaltyResult> GetOrderLoyalty(Guid orderId)
        {
            // The loyalty result is whatever the POS order update returns.
            return await _posServer.UpdateOrder(orderId).ConfigureAwait(false);
        }
    }
}
