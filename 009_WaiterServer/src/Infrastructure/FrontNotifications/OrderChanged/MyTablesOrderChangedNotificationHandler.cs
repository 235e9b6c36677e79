/*
 * Records which tables each waiter works with, using the tables of every open order that has a
 * waiter assigned.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged;

public class MyTablesOrderChangedNotificationHandler(IMyTables myTables) : INotificationHandler<OrderChangedNotificationModel>
{
    public Task Handle(OrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        // Closed or deleted orders add nothing, and entries are never removed here.
        if (OrderClosedOrDeleted(notification.NewOrder))
        {
            return Task.CompletedTask;
        }

        AddMyTables(notification.NewOrder);
        return Task.CompletedTask;
    }

    private void AddMyTables(IOrder order)
    {
        if (order.Waiter != null)
        {
            foreach (var table in order.Tables)
            {
                // Called once per table with the waiter's id, so repeated notifications for the
                // same order call it again for the same pairs.
                myTables.TryAdd(order.Waiter.Id, table);
            }
        }
    }

    private static bool OrderClosedOrDeleted(IOrder order) => OrderStatus.Closed == order.Status || OrderStatus.Deleted == order.Status;
}
