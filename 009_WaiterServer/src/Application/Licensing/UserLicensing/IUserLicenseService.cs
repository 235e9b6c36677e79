// The files name this one interface ILicenseService as well: one service type, so the container creates and disposes
// the one LicenseService once.
global using ILicenseService = WaiterServer.Application.Licensing.UserLicensing.IUserLicenseService;
using System;
using System.Collections.Generic;
using Waiter.Shared.Domain.Users;
using WaiterServer.Application.UserLicensing;

namespace WaiterServer.Application.Licensing.UserLicensing;

/// <summary>The waiters' licence slots, as the log-in, the web admin and the QR button use them, and the remote kill switch.</summary>
public interface IUserLicenseService
{
    int LicensesInUseCount { get; }
    IReadOnlyCollection<LicenseSlot> LicensesInUse { get; }
    LicenseSlot AcquireLicense(User user, string userPin);
    LicenseSlot AcquireFrontSlot(User user, string userPin);
    void TryReleaseLicenses();
    void ReleaseNotActiveSlots();
    void ReleaseClockedOutUsers();
    bool HasLicense(Guid userId, out LicenseSlot? licenseSlot);
    void ReleaseLicense(Guid userId);
    void BlockPlugin();
}
