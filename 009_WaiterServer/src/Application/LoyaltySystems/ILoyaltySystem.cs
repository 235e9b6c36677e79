using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.LoyaltySystems
{
    /// <summary>
    /// The loyalty system the waiter's app works with: links a guest to an order by a scanned value
    /// (card, phone, QR) and reads the guest's loyalty, payment limits and loyalty payment types.
    /// </summary>
    public interface ILoyaltySystem
    {
        Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials);
        Task Uncheckin(PluginOrder order, ICredentials credentials);
        Task<ClientLoyalty> GetClientLoyalty(PluginOrder order);
        Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order);
        /// <summary>Null when the system computes no loyalty for the order.</summary>
        Task<LoyaltyResult?> GetOrderLoyalty(Guid orderId);
        IEnumerable<PaymentType> GetPaymentTypes();
    }
}
