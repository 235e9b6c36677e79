using System.Collections.Generic;
using System.Threading.Tasks;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    /// <summary>
    /// Transport that actually delivers the dish stock notifications.
    /// </summary>
    public interface INotificationsProvider
    {
        Task SendDishesOutOfStock(IReadOnlyList<string> dishes);
        Task SendDishesRunningOut(IReadOnlyList<string> dishes);
        Task SendDishesBackInStock(IReadOnlyList<string> dishes);
    }
}
