/*
 * Decorates another loyalty system. Check-in values are first decoded through the trusted-guest
 * assembly, and only the decoded value is passed on, while every other call is forwarded unchanged
 * to the wrapped system.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.LoyaltySystems.TrustedGuest
{
    public class TrustedGuestLoyaltySystem : ILoyaltySystem
    {
        private ILoyaltySystem _nextLoyaltySystem;
        private ITrustedGuestAssembly _trustedGuestAssembly;
        private readonly ILogger<TrustedGuestLoyaltySystem> _logger;

        /// <summary>
        /// The assembly must already be initialized, since DecodeValue throws otherwise; the
        /// factory builds this class only after TryInitialize succeeds.
        /// </summary>
        public TrustedGuestLoyaltySystem(ILoyaltySystem nextLoyaltySystem, ITrustedGuestAssembly trustedGuestAssembly)
        {
            _nextLoyaltySystem = nextLoyaltySystem;
            _trustedGuestAssembly = trustedGuestAssembly;
            _logger = LogHost.GetLogger<TrustedGuestLoyaltySystem>();
        }

        /// <summary>
        /// Any status other than SUCCESS ends the check-in with an exception, and the wrapped
        /// system is never called. The exception message is the returned value, or a fixed text
        /// when that value is null. On success the decoded value replaces the scanned one.
        /// </summary>
        public Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            var (status, decodedValue) = _trustedGuestAssembly.DecodeValue(scannedValue);
            if (status != TrustedGuestAssemblyDecodeStatus.SUCCESS)
            {
                _logger.LogWarning(decodedValue);
                throw new Exception(decodedValue ?? "DecodeGuestDllErrorDecodeGuestDllError");
            }

            _logger.LogInformation("Decoded value: {value}", decodedValue);

            return _nextLoyaltySystem.Checkin(order, decodedValue!, credentials);
        }

        public Task<ClientLoyalty> GetClientLoyalty(PluginOrder order) => _nextLoyaltySystem.GetClientLoyalty(order);
        public Task Uncheckin(PluginOrder order, ICredentials credentials) => _nextLoyaltySystem.Uncheckin(order, credentials);
        public Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order) => _nextLoyaltySystem.GetPaymentLimits(order);
        public Task<LoyaltyResult> GetOrderLoyalty(Guid orderId) => _nextLoyaltySystem.GetOrderLoyalty(orderId);
        public System.Collections.Generic.IEnumerable<PaymentType> GetPaymentTypes() => _nextLoyaltySystem.GetPaymentTypes();
    }
}
