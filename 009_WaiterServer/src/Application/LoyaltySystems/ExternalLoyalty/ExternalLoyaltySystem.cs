/*
 * Adapts an external loyalty server to the loyalty-system contract. Check-in, loyalty lookup,
 * uncheck-in and payment-limit calls are logged and then forwarded, keyed only by the order's Id.
 * Payment types come from configuration instead: the configured bonus and deposit type ids are
 * resolved through the operation service. This system supplies no order-level loyalty.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty;

namespace WaiterServer.Application.LoyaltySystems.ExternalLoyalty
{
    [Transient]
    public partial class ExternalLoyaltySystem : ILoyaltySystem
    {
        private readonly ILogger<ExternalLoyaltySystem> _logger;
        private readonly IExternalLoyaltyServer _loyaltyServer;
        private readonly IOptionsMonitor<WaiterServerConfig> _configuration;

        /// <summary>
        /// The logger comes from the static LogHost rather than from injection, and
        /// _operationService is used only by GetPaymentTypes.
        /// </summary>
        public ExternalLoyaltySystem(IExternalLoyaltyServer loyaltyServer, IOperationService operationService, IOptionsMonitor<WaiterServerConfig> configuration)
        {
            _loyaltyServer = loyaltyServer;
            _operationService = operationService;
            _configuration = configuration;
            _logger = LogHost.GetLogger<ExternalLoyaltySystem>();
        }

        /// <summary>
        /// Only the order Id and the raw scanned value reach the server; the credentials are not
        /// passed on.
        /// </summary>
        public Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            _logger.LogInformation("Starting check-in {value}", scannedValue);
            return _loyaltyServer.Checkin(order.Id, scannedValue);
        }

        public Task<ClientLoyalty> GetClientLoyalty(PluginOrder order)
        {
            _logger.LogInformation("Get loyalty.");
            return _loyaltyServer.GetClientLoyaltyForOrder(order.Id);
        }

        /// <summary>
        /// As with check-in, the credentials argument is ignored and only the order Id is sent.
        /// </summary>
        public Task Uncheckin(PluginOrder order, ICredentials c)
        {
            _logger.LogInformation("Start uncheckin guest with external system.");
            return _loyaltyServer.Uncheckin(order.Id);
        }

        public Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order)
        {
            _logger.LogInformation("Get payment limits from external loyalty system. Order: {order}", order.Id);
            return _loyaltyServer.GetPaymentLimits(order.Id);
        }

        /// <summary>
        /// Always completes with null, so callers get no order loyalty from this system.
        /// </summary>
        public Task<LoyaltyResult?> GetOrderLoyalty(System.Guid orderId) => Task.FromResult<LoyaltyResult?>(null);

        /// <summary>
        /// This is an iterator, so configuration is read through CurrentValue only when it is
        /// enumerated, and every enumeration repeats the lookups. It yields zero, one or two types,
        /// bonus first, and skips any id the operation service cannot resolve.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PaymentType> GetPaymentTypes()
        {
            var bonusPaymentType = _operationService.TryGetPaymentTypeById(_configuration.CurrentValue.Loyalty.ExternalLoyalty.BonusPaymentTypeId);
            if (bonusPaymentType is not null)
            {
                yield return new PaymentType(bonusPaymentType.Id, bonusPaymentType.Name, PaymentTypeKind.ExternalLoyaltyBonus);
            }
            var depositPaymentType = _operationService.TryGetPaymentTypeById(_configuration.CurrentValue.Loyalty.ExternalLoyalty.DepositPaymentTypeId);
            if (depositPaymentType is not null)
            {
                yield return new PaymentType(depositPaymentType.Id, depositPaymentType.Name, PaymentTypeKind.ExternalLoyaltyDeposit);
            }
        }
    }
}
