/*
 * Handles login and logout on top of the user repository and the license service. A PIN lookup
 * returns the user and acquires a license only when that user's session is open.
 */
using System;
using System.Collections.Generic;
using WaiterServer.Application.Licensing.UserLicensing;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Application.Users
{
	[Transient(typeof(IUserManager))]
	public class UserManager : IUserManager
	{
		private IUserRepository _userRepository;
		private IUserLicenseService _userLicenseService;

		public UserManager(IUserRepository userRepository, IUserLicenseService userLicenseService)
		{
			_userRepository = userRepository;
			_userLicenseService = userLicenseService;
		}

		public PluginUser LoginUser(string pin)
		{
			var user = _userRepository.GetByPin(pin);
			// An unknown PIN returns null and acquires no license.
			if (user == null) return null;

			if (user.IsSessionOpen)
				_userLicenseService.AcquireLicense(user, pin);
			
			return user;
		}

		public void LogoutUser(Guid id)
		{
			// Logout only releases the license by id and leaves the repository untouched.
			_userLicenseService.ReleaseLicense(id);
		}

		public IReadOnlyList<PluginUser> GetUsers() => _userRepository.GetAll();

		public IReadOnlyList<PluginUser> GetUsersWithOpenSession() => _userRepository.GetWithOpenSession();
	}
}
