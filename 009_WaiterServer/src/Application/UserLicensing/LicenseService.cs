/*
 * Keeps one license slot per user id in a concurrent map, acquiring a front slot for a new user
 * and refreshing an existing one. Each AcquireLicense first logs the active slots, then releases
 * slots idle for 60 minutes or more and slots of users whose session is closed, so cleanup happens
 * lazily on acquisition. Releasing disposes the slot, which disposes its front slot, and removes
 * it from the map. After BlockPlugin, every later AcquireLicense throws. As a singleton, all
 * callers share one map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Waiter.Shared.Domain.Users;
using WaiterServer.Application.DependencyInjection;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.UserLicensing;

[Singleton(typeof(ILicenseService))]
public class LicenseService : ILicenseService, IDisposable
{
    private readonly ILogger<LicenseService> _logger;
    private readonly ConcurrentDictionary<Guid, LicenseSlot> _slots;
    private readonly IOperationService _operations;
    private readonly ILicensingService _licensing;
    /// <summary>
    /// Only ever set from false to true; no member clears it.
    /// </summary>
    private bool _pluginIsBlocked;

    public LicenseService(IOperationService operations, ILicensingService licensing)
    {
        _operations = operations;
        _licensing = licensing;
        _logger = LogHost.GetLogger<LicenseService>();
        _slots = new ConcurrentDictionary<Guid, LicenseSlot>();
    }

    public int LicensesInUseCount => _slots.Count;

    /// <summary>
    /// Returns a snapshot list, so later changes to the map do not alter it.
    /// </summary>
    public IReadOnlyCollection<LicenseSlot> LicensesInUse => _slots.Values.ToList();

    /// <summary>
    /// Disposes each slot's front slot but leaves the entries in the map.
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("Disposing license slots.");
        foreach (var slot in _slots.Values)
        {
            slot.Dispose();
        }
    }

    public LicenseSlot AcquireLicense(User user, string userPin)
    {
        // The block check comes first, so a blocked plugin neither logs nor releases slots.
        if (_pluginIsBlocked)
        {
            throw new InvalidOperationException(
                "Вы используете пиратскую версию braratro! \nК сожалению, мы точно знаем, что вы пользуетесь braratro без лицензии. Чтобы перейти на лицензионную braratro свяжитесь с официальным партнером braratro в вашем регионе www.regional-partner.example.\nLisenziyalı orijinal braratro proqram təminatına keçmək üçün regionunuzda braratro-nun rəsmi partnyoruna müraciət edə bilərsiz.");
        }

        LogActiveLicenses();

        // Releasing before the lookup means a user whose slot has just expired gets a fresh front
        // slot instead of the stale one.
        TryReleaseLicenses();

        if (!_slots.TryGetValue(user.Id, out var userSlot))
        {
            return AcquireFrontSlot(user, userPin);
        }

        return UpdateSlot(userSlot, user);

        // An existing slot is refreshed in place: its activity time resets and the name is
        // updated, while the stored PIN is kept.
        LicenseSlot UpdateSlot(LicenseSlot value, User e)
        {
            value.SetLastActiveNow();
            value.User.Name = e.Name;
            return value;
        }

        void LogActiveLicenses()
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Active users: {_slots.Count}");

            foreach (var slot in _slots.Values)
            {
                builder.AppendLine($"{slot.User.Name} '{slot.User.Id}', Last active: {slot.LastActiveUtc.ToLocalTime()}");
            }

            _logger.LogInformation(builder.ToString());
        }
    }

    public LicenseSlot AcquireFrontSlot(User user, string userPin)
    {
        var frontLicense = _licensing.AcquireSlot(19007518, user.Id);
        _logger.LogInformation("Acquired license for {User}", user);
        var licenseSlot = new LicenseSlot(new LicenseUser(user.Id, user.Name, userPin), frontLicense);
        // If a slot for the user already exists, only a warning is logged and the new slot is
        // returned without being stored in the map.
        if (!_slots.TryAdd(user.Id, licenseSlot))
        {
            _logger.LogWarning("Attempt to add one more slot for the same UserId.");
        }

        return licenseSlot;
    }

    public void TryReleaseLicenses()
    {
        ReleaseNotActiveSlots();
        ReleaseClockedOutUsers();
    }

    public void ReleaseNotActiveSlots()
    {
        // Removing entries while enumerating a ConcurrentDictionary does not throw, so releasing
        // inside this loop is allowed.
        foreach (var slot in _slots)
        {
            if (slot.Value.Active)
            {
                continue;
            }

            ReleaseFrontLicense(slot);
        }
    }

    /// <summary>
    /// Calls the front once per slot; a slot is released when that user's session is not open.
    /// </summary>
    public void ReleaseClockedOutUsers()
    {
        foreach (var slot in _slots)
        {
            var user = _operations.GetUserById(slot.Key);
            if (user.IsSessionOpen)
            {
                continue;
            }

            ReleaseFrontLicense(slot);
        }
    }

    /// <summary>
    /// A successful check also counts as activity, so repeated checks keep a slot from expiring.
    /// </summary>
    public bool HasLicense(Guid userId, out LicenseSlot? licenseSlot)
    {
        if (_slots.TryGetValue(userId, out licenseSlot))
        {
            licenseSlot.SetLastActiveNow();
            return true;
        }

        licenseSlot = null;
        return false;
    }

    public void ReleaseLicense(Guid userId)
    {
        if (_slots.ContainsKey(userId))
        {
            ReleaseFrontLicense(_slots.First(x => x.Key == userId));
        }
        else
        {
            _logger.LogInformation("No license to release for {UserId}", userId);
        }
    }

    /// <summary>
    /// The slot is disposed before it is removed; TryRemove ignores a key that is already gone.
    /// </summary>
    private void ReleaseFrontLicense(KeyValuePair<Guid, LicenseSlot> slot)
    {
        _logger.LogInformation("Releasing license {License}", slot);
        slot.Value.Dispose();
        _slots.TryRemove(slot.Key, out var _);
    }

    public void BlockPlugin()
    {
        _pluginIsBlocked = true;
    }
}
