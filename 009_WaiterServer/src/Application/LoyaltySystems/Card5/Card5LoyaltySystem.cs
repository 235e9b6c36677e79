/*
 * Connects orders to a card loyalty server and turns that server's wallets into client loyalty
 * data and payment limits. Checkin resolves a scanned value to a local client, asking the server
 * only on a local miss, and then links the client to the order and has the server update that
 * order. Loyalty queries run the order update and the wallet fetch at the same time. Payment
 * limits are fetched per order, stored through the operation service, and then grouped by program
 * type. The two payment type ids are read from live configuration on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WaiterServer.Application.Integrations.Card5.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.LoyaltySystems.Brd;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;
using PaymentTypeKind = Waiter.Shared.Domain.OrderPaymentAggregate.PaymentTypeKind;

namespace WaiterServer.Application.LoyaltySystems.Card5
{
    [Transient]
    public class Card5LoyaltySystem : BrdLoyaltySystem
    {
        private readonly ICard5PosServer _posServer;
        private readonly IOperationService _operations;
        private readonly IOptionsMonitor<WaiterServerConfig> _configuration;

        public Card5LoyaltySystem(ICard5PosServer posServer,
                                  IOrderEditorFactory orderEditorFactory,
                                  IClientRepository clientService,
                                  IOperationService operations,
                                  IOptionsMonitor<WaiterServerConfig> configuration) : base(clientService, orderEditorFactory)
        {
            _posServer = posServer;
            _operations = operations;
            _configuration = configuration;
            _logger = LogHost.GetLogger<Card5LoyaltySystem>();
        }

        /// <summary>
        /// Read through CurrentValue on each access, so a configuration reload takes effect without
        /// recreating this transient object; Guid.Empty leaves that payment type out of the limits
        /// dictionary.
        /// </summary>
        private Guid BonusPaymentTypeId => _configuration.CurrentValue.Loyalty.CardLoyalty.BonusPaymentTypeId;
        private Guid DepositPaymentTypeId => _configuration.CurrentValue.Loyalty.CardLoyalty.DepositPaymentTypeId;

        public override async Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            // The local lookup runs first, so the server is only contacted for values the local
            // repository does not know.
            var foundClient = FindClient(scannedValue);
            if (foundClient == null)
            {
                // If the server also returns null, nothing is linked and no error is raised.
                var posClient = await _posServer.FindClient(scannedValue).ConfigureAwait(false);
                if (posClient != null)
                {
                    // The server's phone is tried locally before creating a client, so a client
                    // already stored under that phone is reused rather than duplicated.
                    foundClient = FindClient(posClient.Phone);
                    foundClient ??= _clientService.Create(posClient.FirstName, posClient.SecondName, posClient.Phone, posClient.CardNumber, credentials);
                    await LinkClient(order, foundClient, credentials).ConfigureAwait(false);
                }
            }
            else
            {
               await LinkClient(order, foundClient, credentials).ConfigureAwait(false);
            }
        }

        protected override Task LinkClient(PluginOrder order, IClient client, ICredentials credentials)
        {
            // The link is made on the order before the server update, so the update call sees the
            // client already attached; the server task is returned unawaited for the caller to
            // await.
            _orderEditorFactory.Create(order, credentials).LinkClientOrDiscountCard(client);
            return _posServer.UpdateOrder(order.Id);
        }

        public override async Task<ClientLoyalty> GetClientLoyalty(PluginOrder order)
        {
            _logger.LogInformation("Collecting loyalty for orderId '{id}'.", order.Id);
            var (wallets, orderPoints) = await GetLoyaltyFromPos(order).ConfigureAwait(false);
            var waiterLoyaltyResult = new WaiterLoyaltyResult(orderPoints,
                wallets.Select(x => new ClientWallet(x.Id, x.Name, x.Balance)).ToList());
            return new ClientLoyalty(waiterLoyaltyResult, null);
        }

        private async Task<(List<ClientWallet> wallets, LoyaltyResult orderPoints)> GetLoyaltyFromPos(PluginOrder order)
        {
            // Both tasks are started before either is awaited so they run concurrently; WhenAll
            // rethrows if either fails, and reading Result afterwards does not block.
            var updatingOrder = _posServer.UpdateOrder(order.Id);
            var gettingClientWallets = GetClientWallets(order);
            await Task.WhenAll(gettingClientWallets, updatingOrder).ConfigureAwait(false);
            return (gettingClientWallets.Result, updatingOrder.Result);
        }
        
        private async Task<List<ClientWallet>> GetClientWallets(PluginOrder order)
        {
            // The identifier sent to the server is the client's first phone, then the card number;
            // a client with neither makes the call throw before the server is contacted.
            var frontClient = order.GetClient() ?? throw new Exception($"No Client linked to order {order.Id}.");
            var identifier = frontClient.Phones.FirstOrDefault()?.Value 
                             ?? frontClient.CardNumber 
                             ?? throw new InvalidOperationException($"No phone or card for client {frontClient.Id}.");
            return (await _posServer.GetWallets(identifier).ConfigureAwait(false)).UserWallets;
        }

        public override async Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order)
        {
            var wallets = await _posServer.GetPaymentLimits(order.Id).ConfigureAwait(false);
            // The wallets are stored and the order refreshed before any limit is computed, so the
            // response is built from the same wallet list that was saved.
            _operations.SaveCardWallets(wallets, order);
            order.ForceUpdate(_operations);
            // BonusSum and DepositSum are computed even when the matching payment type id is not
            // configured.
            return new PaymentLimitsResponseDto
            {
                PaymentLimits = GetPaymentLimitsForPaymentTypes(order, wallets),
                BonusSum = GetPaymentLimitForPaymentType(ProgramType.Bonus, wallets, order),
                DepositSum = GetPaymentLimitForPaymentType(ProgramType.Money, wallets, order)
            };
        }

        public override async Task<LoyaltyResult> GetOrderLoyalty(Guid orderId)
        {
            // The same update call used after linking a client also serves as the loyalty
            // recalculation for an order id.
            return await _posServer.UpdateOrder(orderId).ConfigureAwait(false);
        }

        public override IEnumerable<PaymentType> GetPaymentTypes()
        {
            // Bonus is yielded before deposit, and a configured id that the operation service
            // cannot resolve is skipped.
            var bonusPaymentType = _operations.TryGetPaymentTypeById(BonusPaymentTypeId);
            if (bonusPaymentType != null)
                yield return new PaymentType(bonusPaymentType.Id, bonusPaymentType.Name, PaymentTypeKind.Card5Bonus);
            var depositPaymentType = _operations.TryGetPaymentTypeById(DepositPaymentTypeId);
            if (depositPaymentType != null)
                yield return new PaymentType(depositPaymentType.Id, depositPaymentType.Name, PaymentTypeKind.Card5Deposit);
        }
        
        private Dictionary<Guid, decimal> GetPaymentLimitsForPaymentTypes(PluginOrder order, List<CachedWallet> wallets)
        {
            var paymentLimits = new Dictionary<Guid, decimal>();
            // Dictionary.Add throws if both ids are configured to the same non-empty value.
            if (BonusPaymentTypeId != Guid.Empty)
                paymentLimits.Add(BonusPaymentTypeId, GetPaymentLimitForPaymentType(ProgramType.Bonus, wallets, order));
            if (DepositPaymentTypeId != Guid.Empty)
                paymentLimits.Add(DepositPaymentTypeId, GetPaymentLimitForPaymentType(ProgramType.Money, wallets, order));
            return paymentLimits;
        }

        private decimal GetPaymentLimitForPaymentType(ProgramType programType, List<CachedWallet> wallets, PluginOrder order)
        {
            // Only wallets of the requested program type are used, so a missing program passes an
            // empty sequence; each wallet contributes its MaxPayment, combined with the order's
            // ResultSum by the extension.
            return wallets
                .Where(x => x.ProgramType == programType)
                .SumOrMaxAllowedSumIfGreater(x => x.MaxPayment, order.FrontOrder.ResultSum);
        }
    }
}
