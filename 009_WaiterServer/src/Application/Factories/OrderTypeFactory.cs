/*
 * Maps a front-end order type to the domain OrderType, copying its id, name, active flag and
 * service-type default flag.
 */
using Brarovo.Front.Api.Data.Organization;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
    public static class OrderTypeFactory
    {
        /// <summary>
        /// Returns null for a null input instead of throwing.
        /// </summary>
        public static OrderType? CreateSafe(IOrderType? orderType)
        {
            return orderType is not null? Create(orderType) : default;
        }

        public static OrderType Create(IOrderType orderType) => new(orderType.Id,orderType.Name, orderType.IsActive, orderType.IsDefaultForServiceType);
    }
}
