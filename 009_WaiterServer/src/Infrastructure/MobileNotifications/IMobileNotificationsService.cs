using System.Collections.Generic;
using System.Threading.Tasks;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    /// <summary>
    /// Pushes stock changes for dishes, identified by name, to the mobile devices.
    /// </summary>
    public interface IMobileNotificationsService
    {
        Task SendDishesOutOfStock(IReadOnlyList<string> dishes);
        Task SendDishesRunningOut(IReadOnlyList<string> dishes);
        Task SendDishesBackInStock(IReadOnlyList<string> dishes);
    }
}
