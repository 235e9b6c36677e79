/*
 * Moves a batch of order items from one order to another through an edit session, one item at a
 * time. After all items are moved, it re-applies the source order's estimated guest count, but
 * only when that order has a reserve.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;

namespace WaiterServer.Application.Extensions
{
    public static class EditSessionExtensions
    {
        public static void MoveOrderItemsToAnotherOrder(
            this IEditSession editSession,
            IEnumerable<IOrderRootItem> orderItems,
            IOrder sourceOrder,
            IOrderGuestItemStub? targetGuest,
            IOrderStub targetOrder)
        {
            foreach (var orderItem in orderItems)
            {
                // Each item is cast to a stub before the move. An item that is not an
                // IOrderRootItemStub makes the cast throw, and the loop stops there.
                editSession.MoveOrderItemToAnotherOrder((IOrderRootItemStub) orderItem, sourceOrder, targetGuest, targetOrder);
            }

            if (sourceOrder.Reserve is not null)
            {
                ChangeOrderGuestsCount(editSession, sourceOrder);
            }
        }

        internal static void ChangeOrderGuestsCount(IEditSession editSession, IOrder order)
        {
            editSession.ChangeEstimatedOrderGuestsCount(order.EstimatedGuestsCount, order);
        }
    }
}
