/*
 * Contract for loyalty operations against a card service: client lookup by a value, per-order
 * wallet payment limits, paying an order across cached wallets, listing wallets for a credential,
 * recalculating an order and forcing a sync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.Integrations.Card5.Responses;

namespace WaiterServer.Application.Integrations.Card5;

public interface ICard5PosServer
{
    Task<Card5Client?> FindClient(string value);
    Task<List<CachedWallet>> GetPaymentLimits(Guid orderId);
    Task PayOrder(decimal paymentSum, Guid orderId, Guid transactionId, List<CachedWallet> wallets);
    Task<GetUserWalletsResponse> GetWallets(string credential);
    Task<LoyaltyResult> UpdateOrder(Guid orderId);
    Task ForcedSync();
}
