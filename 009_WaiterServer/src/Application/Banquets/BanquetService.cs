using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.OrderAggregate;
using WaiterServer.Application.Orders.OrderCreators;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Application.Banquets
{
    /// <summary>Starts a banquet: a reserve that keeps existing beside its order.</summary>
    public interface IBanquetService
    {
        /// <summary>The banquet already has its order: that order.</summary>
        Order StartBanquetWithOrder(IReserve reserve, ICredentials credentials);
        /// <summary>Creates the banquet's order (a guest per reserved guest) bound to the reserve.</summary>
        Order StartBanquetWithoutOrder(IReserve reserve, Guid? orderTypeId, ICredentials credentials);
    }

    [Transient(typeof(IBanquetService))]
    public class BanquetService : IBanquetService
    {
        private readonly IOrderCreator _orderCreator;
        private readonly IOrderRepository _orderRepository;

        public BanquetService(IOrderCreator orderCreator, IOrderRepository orderRepository)
        {
            _orderCreator = orderCreator;
            _orderRepository = orderRepository;
        }

        public Order StartBanquetWithOrder(IReserve reserve, ICredentials credentials) => _orderRepository.Get(reserve.Order.Id).Order;

        public Order StartBanquetWithoutOrder(IReserve reserve, Guid? orderTypeId, ICredentials credentials) =>
            _orderCreator.CreateBanquetOrder(orderTypeId, reserve, credentials).Order;
    }
}
