using System;
using System.Runtime.Serialization;

namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Критерии поиска пользователя по контактным данным
/// </summary>
[DataContract(Name = "userSearchScope")]
[Flags]
public enum UserSearchScope
{
    /// <summary>
    /// These are bit flags, so scopes can be combined: Phone | CardNumber is 3.
    /// </summary>
    Phone          = 1 << 0,
    CardNumber     = 1 << 1,
    CardTrack      = 1 << 2
}
