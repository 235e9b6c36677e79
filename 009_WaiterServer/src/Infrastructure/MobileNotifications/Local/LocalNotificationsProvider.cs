/*
 * Sends the same notifications through the SignalR NotificationsHub to connected clients: ready
 * dishes to one user, stock changes to all clients. Each method calls a client method by name and
 * returns a completed task without waiting for the hub call.
 */
using Microsoft.AspNet.SignalR;
using Brarovo.Front.Api.Data.Organization.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Waiter.Shared.Network.DTO.MobileNotifications;
using WaiterServer.SelfHost.WebApi.SignalR.Hubs;

namespace WaiterServer.Infrastructure.MobileNotifications.Local
{
    /// <inheritdoc />
    [Transient(typeof(INotificationsProvider))]
    public class LocalNotificationsProvider : INotificationsProvider
    {
        /// <summary>
        /// Looked up from GlobalHost on every access rather than stored.
        /// </summary>
        private static IHubContext HubContext => GlobalHost.ConnectionManager.GetHubContext<NotificationsHub>();

        /// <inheritdoc />
        public Task SendDishesReady(Guid userId, ITable table, IReadOnlyList<(Guid id, string name)> readyItems)
        {
            var items = readyItems.Select(x => new DishesReadyNotificationDto.ReadyDish(x.id, x.name));

            // The user is addressed by userId as a string, which must match the user id SignalR
            // gives that connection.
            HubContext.Clients.User(userId.ToString()).Invoke("DishesReady", table.Number, table.Id, items);

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SendDishesOutOfStock(IReadOnlyList<string> dishes)
        {
            // Clients receive this under the name DishesOutOfStock, so the name must match the
            // handler the clients register.
            HubContext.Clients.All.Invoke("DishesOutOfStock", dishes);
            
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SendDishesRunningOut(IReadOnlyList<string> dishes)
        {
            HubContext.Clients.All.Invoke("DishesRunningOut", dishes);
            
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SendDishesBackInStock(IReadOnlyList<string> dishes)
        {
            HubContext.Clients.All
                .Invoke("DishesBackInStock", dishes);
            
            return Task.CompletedTask;
        }
    }
}
