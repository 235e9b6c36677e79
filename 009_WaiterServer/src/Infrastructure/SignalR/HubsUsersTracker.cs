/*
 * Tracks which user ids are connected to each SignalR hub, shared process-wide as a singleton. Add
 * and Remove update a hub's set and log the new count; Contains answers membership.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Waiter.Shared.Network;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.SignalR;

[Singleton(typeof(IHubsUsersTracker))]
public class HubsUsersTracker : IHubsUsersTracker
{
    private readonly ILogger<HubsUsersTracker> _logger = LogHost.GetLogger<HubsUsersTracker>();
    /// <summary>
    /// Keyed by hub name. The inner sets are plain HashSets, so Add, Remove and Contains lock the
    /// hub's set themselves; the dictionary does not.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<Guid>> _users = new();

    public void Add(string hubName, Guid userId)
    {
        // Adding the same user twice leaves one entry, since a HashSet ignores repeats.
        var users = _users.GetOrAdd(hubName, _ => new HashSet<Guid>());
        lock (users) users.Add(userId);

        _logger.LogInformation("User {UserId} connected to hub {HubName}. Total hub users: {HubUsersCount}",
            userId, hubName, users.Count);
    }

    public void Remove(string hubName, Guid userId)
    {
        // GetOrAdd means removing from an unknown hub creates an empty set for it rather than
        // failing.
        var users = _users.GetOrAdd(hubName, _ => new HashSet<Guid>());
        lock (users) users.Remove(userId);

        _logger.LogInformation("User {UserId} disconnected from hub {HubName}. Total hub users: {HubUsersCount}",
            userId, hubName, users.Count);
    }

    public bool Contains(string hubName, Guid userId)
    {
        // An unknown hub is reported as not containing the user, and unlike Add and Remove no set
        // is created.
        if (!_users.TryGetValue(hubName, out var users))
        {
            return false;
        }

        lock (users) return users.Contains(userId);
    }
}
