/*
 * Sends notices about kitchen and stock events asynchronously; ready dishes and modifiers come
 * with their order, while stock notices carry only dish names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    public interface IMobileNotificationsService
    {
        Task SendDishesReady(IReadOnlyList<IOrderCookingItem> completedItems, IOrder order);
        Task SendModifiersReady(IReadOnlyList<IKitchenOrderModifierItem> completedModifiers, IOrder order);
        Task SendDishesOutOfStock(IReadOnlyList<string> dishes);
        Task SendDishesRunningOut(IReadOnlyList<string> dishes);
        Task SendDishesBackInStock(IReadOnlyList<string> dishes);
    }
}
