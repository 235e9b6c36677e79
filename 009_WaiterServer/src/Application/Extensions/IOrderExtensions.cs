/*
 * Maps a front-API order to the domain Order by delegating to OrderFactory with the given user
 * repository.
 */
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.OrderAggregate;
using WaiterServer.Application.Factories;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Application.Extensions
{
    public static class IOrderExtensions
    {
        public static Order ToDomainOrder(this IOrder order, IUserRepository userRepository) => OrderFactory.Create(order, userRepository);
    }
}
