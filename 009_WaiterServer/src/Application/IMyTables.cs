/*
 * Contract for recording tables per waiter id, reading their ids back, and clearing one waiter's
 * entries or everyone's.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace WaiterServer.Application
{
    public interface IMyTables
    {
        void TryAdd(Guid waiterId, ITable table);
        void Clear(Guid waiterId);
        void ClearAll();
        IReadOnlyList<Guid> Get(Guid waiterId);
    }
}
