/*
 * Holds a licensed user's id, PIN and changeable display name; ToString gives only name and id, so
 * logging a user or slot leaves out the PIN.
 */
using System;

namespace WaiterServer.Application.UserLicensing;

public sealed record LicenseUser
{
    public LicenseUser(Guid id, string name, string pin)
    {
        Id = id;
        Name = name;
        Pin = pin;
    }

    public Guid Id { get; }

    public string Name { get; set; }

    public string Pin { get; }

    public override string ToString()
    {
        return $"LicenseUser {{ {nameof(Name)} = {Name}, {nameof(Id)} = {Id} }}";
    }
}
