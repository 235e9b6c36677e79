/*
 * Calls an external loyalty system per order id, all asynchronously: Checkin sends a scanned
 * value, Uncheckin takes only the order, and two getters return the client's loyalty data and
 * payment limits.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Infrastructure.Logging;
using Waiter.Shared.Agents.ExternalLoyaltyAgent;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Utils;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty
{
    public interface IExternalLoyaltyServer
    {
        Task Checkin(Guid orderId, string scannedValue);
        Task Uncheckin(Guid orderId);
        Task<ClientLoyalty> GetClientLoyaltyForOrder(Guid orderId);
        Task<PaymentLimitsResponseDto> GetPaymentLimits(Guid orderId);
    }
}
