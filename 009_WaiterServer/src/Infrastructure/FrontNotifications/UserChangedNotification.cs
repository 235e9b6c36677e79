/*
 * Refreshes the user repository when the front reports that a user was updated; other event types
 * are ignored.
 */
using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class UserChangedNotification : FrontNotification {
		private readonly ILogger<UserChangedNotification> _logger;

		private IUserRepository _userRepository;

		public UserChangedNotification(INotificationService notificationService, IUserRepository userRepository) : base(notificationService) {
			_userRepository = userRepository;
			_logger = LogHost.GetLogger<UserChangedNotification>();
		}

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.UserChanged.Subscribe(NotificationArrived);
		}

		/// <summary>
		/// Any exception from the update is logged with the method name as its message and not
		/// rethrown, so a failed update does not propagate to the notification source.
		/// </summary>
		public void NotificationArrived(EntityChangedEventArgs<IUser> p) {
			try {
				OnUserChanged(p.Entity, p.EventType);
			} catch(Exception ex) {
				_logger.LogError(ex, $"{nameof(NotificationArrived)}");
			}
		}

		private void OnUserChanged(IUser user, EntityEventType eventType) {
			if(eventType == EntityEventType.Updated) {
				_userRepository.Update(user);
			}
		}
	}
}
