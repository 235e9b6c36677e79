/*
 * Handles the front's report of user session changes. It calls Clear on IMyTables for each user
 * whose session is closed. If the current cashier is among those users, it runs the cashier's
 * shift closing handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Application;
using WaiterServer.Application.FiscalCheque.Cashier;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class UserSessionChangedNotification : FrontNotification {
		private IMyTables _myTables;
		private readonly ICashierService _cashierService;

		public UserSessionChangedNotification(IMyTables myTables, INotificationService notifications, ICashierService cashierService) : base(notifications) {
			_myTables = myTables;
			_cashierService = cashierService;
		}

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.UserSessionChanged.Subscribe(Handle);
		}

		public void Handle(IReadOnlyList<IUser> users) {
			var offlineUsers = users.Where(x => !x.IsSessionOpen).ToList();

			foreach(var user in offlineUsers) {
				_myTables.Clear(user.Id);
			}

			// The check uses the same filtered list, so a cashier still reported with an open
			// session does not trigger shift closing.
			if(offlineUsers.Any(u => u.Id == _cashierService.CurrentCashierId)) {
				_cashierService.HandleCashierShiftClosing();
			}
		}
	}
}
