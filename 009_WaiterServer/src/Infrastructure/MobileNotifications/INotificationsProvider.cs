/*
 * Unlike IMobileNotificationsService, a dish-ready notice here goes to one user id with a table
 * and id-name pairs; stock notices take plain lists of dish names.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization.Sections;
using System.Threading.Tasks;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    public interface INotificationsProvider
    {
        Task SendDishesReady(Guid userId, ITable table, IReadOnlyList<(Guid id, string name)> readyItems);
        Task SendDishesOutOfStock(IReadOnlyList<string> dishes);
        Task SendDishesRunningOut(IReadOnlyList<string> dishes);
        Task SendDishesBackInStock(IReadOnlyList<string> dishes);
    }
}
