/*
 * Keeps the bookings repository in step with the front by forwarding each reserve change
 * notification's entity to its Update method.
 */
using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using WaiterServer.Infrastructure.Bookings;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class BookingChangedNotification : FrontNotification {
		private IBookingsRepository _bookingsRepository;

		public BookingChangedNotification(IBookingsRepository bookingsRepository, INotificationService notifications) : base(notifications) {
			_bookingsRepository = bookingsRepository;
		}

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.ReserveChanged.Subscribe(Handle);
		}

		/// <summary>
		/// EventType is not checked, so every kind of change reaches Update the same way.
		/// </summary>
		public void Handle(EntityChangedEventArgs<IReserve> parameter) {
			_bookingsRepository.Update(parameter.Entity);
		}
	}
}
