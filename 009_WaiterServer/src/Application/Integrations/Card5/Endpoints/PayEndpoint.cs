/*
 * Posts an order payment to v1/pay with a five-second timeout and no typed response. RequestDto
 * captures the order and transaction ids and turns each cached wallet into a WalletPayment.
 * CreateContent wraps that DTO in CardRequestDto.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Arbus.Network;
using WaiterServer.Application.Integrations.Card5.Entities;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Оплата заказа
/// </summary>
public class PayEndpoint : ApiEndpoint
{
    public override TimeSpan Timeout => TimeSpan.FromSeconds(5);

    private RequestDto dto;

    public PayEndpoint(RequestDto dto) : base(HttpMethod.Post, "v1/pay") => this.dto = dto;
    
    public override HttpContent CreateContent()
    {
        return ToJson(new CardRequestDto(dto));
    }

    /// <summary>
    /// ДТО для отправки на 5card
    /// </summary>
    public class RequestDto
    {
        public Guid OrderId { get; }
        public Guid TransactionId { get; }
        public List<WalletPayment> Payments { get; }

        public RequestDto(Guid orderId, Guid transactionId, IEnumerable<CachedWallet> wallets)
        {
            OrderId = orderId;
            TransactionId = transactionId;
            // ToList evaluates the wallets once, at construction, so later changes to the source
            // don't change the payment; a null sequence throws here.
            Payments = wallets.Select(ToWalletPayment).ToList();
        }

        private static WalletPayment ToWalletPayment(CachedWallet cachedWallet)
        {
            // Each wallet is charged its MaxPayment, e.g. wallets with MaxPayment 100 and 50 yield
            // payments of 100 and 50.
            return new WalletPayment
            {
                Sum = cachedWallet.MaxPayment,
                WalletId = cachedWallet.WalletId
            };
        }
    }
}
