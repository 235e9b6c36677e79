/*
 * Connects waiter orders to the Card5 loyalty POS server. Check-in resolves a scanned value to a
 * client, first locally and then through the POS server, links that client to the order and pushes
 * an order update. Loyalty collection runs the order update and the wallet lookup at the same
 * time. Payment limits are saved onto the order as card wallets before bonus and deposit sums are
 * returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Card5Loyalty;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using WaiterServer.Application.Exceptions;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.Integrations.SbpPayment;
using WaiterServer.Application.LoyaltySystems.Brd;
using WaiterServer.Application.LoyaltySystems.Dictionary;
using WaiterServer.Application.LoyaltySystems.Extensions;
using WaiterServer.Application.Orders;
using WaiterServer.Application.Services.Order;
using WaiterServer.Domain.Exceptions;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Settings;
using Waiter.Shared.Network.DTO;
using IOperationService = Brarovo.Front.Api.IOperationService;
using Card5Entities = Card5Loyalty.Entities;

namespace WaiterServer.Application.LoyaltySystems.Card5
{
    [Transient]
    public class Card5LoyaltySystem : BrdLoyaltySystem
    {
        /// <summary>
        /// Every Card5 request in this class, such as client lookup, order update, wallets and
        /// limits, goes through this server.
        /// </summary>
        private ICard5PosServer _posServer;
        private readonly IOperationService _operations;
        private readonly ILogger _logger;

        public Card5LoyaltySystem(ICard5PosServer posServer, IOrderEditorFactory orderEditorFactory, IClientRepository clientService, IOperationService operations) : base(clientService, orderEditorFactory)
        {
            _posServer = posServer;
            _operations = operations;
            _logger = LogHost.GetLogger<Card5LoyaltySystem>();
        }

        public override async Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            // Local lookup comes first, so the POS server is queried only when the scanned value
            // matches no known client.
            var client = FindClient(scannedValue);

            if (client is null)
            {
                var card5Client = await _posServer.FindClient(scannedValue).ConfigureAwait(false);

                // When neither the local lookup nor the POS server finds a client, the order is
                // left unchanged and no error is raised.
                if (card5Client is not null)
                {
                    // The local lookup by the POS client's phone runs before Create, so a client
                    // already stored under that phone is reused rather than created again.
                    client = FindClient(card5Client.Phone) ?? _clientService.Create(card5Client.FirstName, card5Client.SecondName, card5Client.Phone, card5Client.CardNumber, credentials);
                    await LinkClient(order, client, credentials).ConfigureAwait(false);
                }
            }
            else
            {
                await LinkClient(order, client, credentials).ConfigureAwait(false);
            }
        }

        private Task LinkClient(PluginOrder order, IClient client, ICredentials credentials)
        {
            // The link is made synchronously before the POS update starts, so the update sees the
            // linked client; the returned task is awaited by the caller.
            _orderEditorFactory.Create(order, credentials).LinkClientOrDiscountCard(client);
            return _posServer.UpdateOrder(order.Id); // Отправляем запрос сразу после привязки
        }

        public override async Task<ClientLoyalty> GetClientLoyalty(PluginOrder order)
        {
            _logger.LogInformation("Collecting loyalty for orderId '{id}'.", order.Id);
            var (clientWallets, wLoyalty) = await GetLoyaltyFromPos(order).ConfigureAwait(false);
            var wLoyaltyResult = new WaiterLoyaltyResult(wLoyalty, clientWallets.Select(x => new Waiter.Shared.Domain.ClientWallet(x.Id, x.Name, x.Balance)).ToList());
            return new ClientLoyalty(wLoyaltyResult);
        }

        private async Task<(System.Collections.Generic.List<Waiter.Shared.Domain.ClientWallet> clientWallets, LoyaltyResult loyaltyResult)> GetLoyaltyFromPos(PluginOrder order)
        {
            // Both tasks are started before awaiting, so the POS update and the wallet request run
            // concurrently; if either fails, WhenAll rethrows.
            var updatingOrder = _posServer.UpdateOrder(order.Id);
            var gettingClientWallets = GetClientWallets(order);
            await Task.WhenAll(gettingClientWallets, updatingOrder).ConfigureAwait(false);
            // Reading Result here cannot block, because WhenAll has already completed both tasks.
            return (gettingClientWallets.Result, updatingOrder.Result);
        }

        private Task<System.Collections.Generic.List<Waiter.Shared.Domain.ClientWallet>> GetClientWallets(PluginOrder order)
        {
            // Loyalty can only be collected after a client has been linked, for example by
            // Checkin.
            var client = order.GetClient() ?? throw new Exception($"No Client linked to order {order.Id}.");
            // The first phone is preferred; the card number is used only when the client has no
            // phones.
            var clientNumber = client.Phones.FirstOrDefault()?.Value ?? client.CardNumber ?? throw new InvalidOperationException($"No phone or card for client {client.Id}.");

            return _posServer.GetWallets(clientNumber);
        }

        [ItemCanBeNull]
        public override async Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order)
        {
            var limits = await _posServer.GetPaymentLimits(order.Id).ConfigureAwait(false);
            // Limits are stored on the order and then pushed with ForceUpdate, so the saved card
            // wallets are part of that update.
            _operations.SaveCardWallets(limits, order);
            order.ForceUpdate(_operations);

            // Limits are grouped by program type, Bonus into BonusSum and Money into DepositSum;
            // limits of any other program type count toward neither sum.
            return new PaymentLimitsResponseDto
            {
                BonusSum = limits.Where(x => x.ProgramType == Card5Entities.ProgramType.Bonus).SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum),
                DepositSum = limits.Where(x => x.ProgramType == Card5Entities.ProgramType.Money).SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum),
            };
        }

        public override async Task<LoyaltyResult> GetOrderLoyalty(Guid orderId)
        {
            // This is the same POS update that check-in triggers, and its loyalty result is
            // returned unchanged.
            return await _posServer.UpdateOrder(orderId).ConfigureAwait(false);
        }
    }
}
