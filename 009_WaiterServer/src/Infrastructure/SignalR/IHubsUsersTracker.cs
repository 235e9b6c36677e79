/*
 * Tracks which user ids are present in which named hub; Contains tests one pair.
 */
using System;

namespace WaiterServer.Infrastructure.SignalR
{
    public interface IHubsUsersTracker
    {
        void Add(string hubName, Guid userId);
        void Remove(string hubName, Guid userId);
        bool Contains(string hubName, Guid userId);
    }
}
