/*
 * Wraps a front license slot together with its user and a last-activity time. A slot stays active
 * for less than 60 minutes after its last refresh, and disposing it disposes the front slot.
 */
using System;

namespace WaiterServer.Application.UserLicensing;

public record LicenseSlot : IDisposable
{
	public const byte InactiveMinutes = 60;
	private readonly IDisposable _frontSlot;

	public LicenseSlot(LicenseUser licenseUser, IDisposable frontSlot)
	{
		User = licenseUser;
		_frontSlot = frontSlot;
	}

	public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;

	public void SetLastActiveNow()
	{
		LastActiveUtc = DateTime.UtcNow;
	}

	/// <summary>
	/// Example: refreshed at time T, the slot is active at T plus 59 minutes; at T plus 60 the
	/// difference is not below 60, so it is inactive.
	/// </summary>
	public bool Active => (DateTime.UtcNow - LastActiveUtc).TotalMinutes < InactiveMinutes;

	public LicenseUser User { get; }

	public void Dispose()
	{
		_frontSlot.Dispose();
	}
}
