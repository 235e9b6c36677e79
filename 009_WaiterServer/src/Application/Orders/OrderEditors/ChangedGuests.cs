/*
 * Reconciles the front order's guests with the submitted guest list. AddGuests adds unknown guests
 * or renames existing ones and records a stub per submitted guest Id in guestStubs, which combo
 * and product placement later looks up. RemoveGuests deletes old guests the submission no longer
 * lists. HandleReserveGuestsCount aligns the guest count between the order and its reservation, if
 * one is cached.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using System.Collections.Generic;
using System.Linq;
using Waiter.Shared.Dto;
using WaiterServer.Infrastructure.Bookings;

namespace WaiterServer.Application.Orders.OrderEditors
{
    public static class ChangedGuests
    {
        public static void AddGuests(SaveOrderDto orders, IOrder currentFrontOrder, IEditSession session, IReadOnlyList<IOrderGuestItem> oldGuests, Dictionary<System.Guid, IOrderGuestItemStub> guestStubs)
        {
            foreach (var newGuest in orders.Changed.Guests)
            {
                var oldGuest = oldGuests.FirstOrDefault(g => g.Id == newGuest.Id);

                if (oldGuest == null)
                {
                    guestStubs.Add(newGuest.Id, session.AddOrderGuest(newGuest.Name, currentFrontOrder));
                }
                else
                {
                    if (oldGuest.Name != newGuest.Name)
                    {
                        session.RenameOrderGuest(newGuest.Id, newGuest.Name, currentFrontOrder);
                    }
                    // Dictionary.Add throws ArgumentException on a duplicate key, so a repeated
                    // guest Id in the submission or a pre-filled guestStubs stops the loop.
                    guestStubs.Add(newGuest.Id, oldGuest);
                }
            }
        }

        public static void RemoveGuests(SaveOrderDto orders, IOrder currentFrontOrder, IEditSession session, IReadOnlyList<IOrderGuestItem> oldGuests)
        {
            foreach (var guest in oldGuests)
            {
                if (orders.Changed.Guests.All(g => g.Id != guest.Id))
                {
                    session.DeleteOrderGuest(currentFrontOrder, guest);
                }
            }
        }

        public static void HandleReserveGuestsCount(IEditSession session, IOrder currentFrontOrder, SaveOrderDto orders, IReserveCache reserveCache)
        {
            var reserve = reserveCache.TryGetReserveByOrderId(currentFrontOrder.Id);
            if (reserve != null)
            {
                // With reserve 6 and 4 submitted guests, the order's estimate becomes 6. With
                // reserve 3 and 5 submitted, the reserve becomes 5. With reserve 4, 4 submitted
                // and estimate 2, the reserve is set to 4 again.
                if (reserve.GuestsCount != orders.Changed.Guests.Count || reserve.GuestsCount != currentFrontOrder.EstimatedGuestsCount)
                {
                    if (reserve.GuestsCount > orders.Changed.Guests.Count)
                    {
                        session.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, currentFrontOrder);
                    }
                    else
                    {
                        session.ChangeReserveGuestsCount(orders.Changed.Guests.Count, reserve);
                    }
                }
            }
        }
    }
}
