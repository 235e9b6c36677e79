/*
 * Backs the order loyalty endpoints by looking orders up in the order repository, sending combo
 * queries to the combo source and sending loyalty operations to the loyalty system. Link and
 * unlink first call the loyalty system, then force the order to refresh and check HasClient. They
 * throw when the expected client state is not reached, and link then fetches loyalty data for the
 * newly linked client.
 */
using WaiterServer.Application.CheckoutAnalyzer;
using Waiter.Shared.Domain.ComboAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;
using Autofac;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Application.ComboAggregate;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.MetricsService;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Loyalty
{
    [Transient(typeof(ILoyaltyControllerV1Service))]
    public class LoyaltyControllerV1Service : ILoyaltyControllerV1Service
    {
        private readonly IOrderRepository _orderRepository;
        private readonly IComboSource _comboSource;
        private readonly ILoyaltySystem _loyaltySystem;

        public LoyaltyControllerV1Service(IOrderRepository orderRepository, IComboSource comboSource, ILoyaltySystem loyaltySystem)
        {
            _orderRepository = orderRepository;
            _comboSource = comboSource;
            _loyaltySystem = loyaltySystem;
        }

        public async Task<ClientLoyalty> LinkClient(PluginOrder order, string value, ICredentials credentials)
        {

            await _loyaltySystem.Checkin(order, value, credentials).ConfigureAwait(false);
            // ForceUpdate runs before HasClient is read so that the check reflects the order's
            // state after Checkin.
            order.ForceUpdate();

            if (!order.HasClient)
                throw new Exception("No guest linked to order and no errorMessage provided.");

            // Loyalty data is requested only after a client is confirmed on the order.
            return await GetClientLoyalty(order).ConfigureAwait(false);
        }

        public Task<ClientLoyalty> GetClientLoyalty(PluginOrder order)
        {
            return _loyaltySystem.GetClientLoyalty(order);
        }

        public Task<IReadOnlyList<ComboCategory>> GetComboForOrder(PluginOrder pluginOrder)
        {
            // Only the order's id is passed to the combo source.
            return _comboSource.GetComboForOrder(pluginOrder.Id);
        }

        public Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order)
        {
            return _loyaltySystem.GetPaymentLimits(order);
        }

        public PluginOrder TryGetOrder(Guid id)
        {
            // Returns whatever the repository's TryGet gives; the controller treats null as an
            // unknown order.
            return _orderRepository.TryGet(id);
        }

        public async Task UnlinkClient(PluginOrder order, ICredentials credentials)
        {
            await _loyaltySystem.Uncheckin(order, credentials).ConfigureAwait(false);

            order.ForceUpdate();

            // A client still linked after Uncheckin and the refresh counts as a failure and raises
            // an exception.
            if (order.HasClient)
            {
                throw new Exception($"Uncheck-in Validation Failed. No client expected to be linked to order '{order.Id}' and no errorMessage provided.");
            }
        }
    }
}
