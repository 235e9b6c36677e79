/*
 * Keeps an in-memory list of table ids for each waiter id. Tables without a restaurant section are
 * never added.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace WaiterServer.Application
{
	[Singleton(typeof(IMyTables))]
	public class MyTables : IMyTables
	{
		private readonly ConcurrentDictionary<Guid, List<Guid>> _userTables = new ConcurrentDictionary<Guid, List<Guid>>();

		public void TryAdd(Guid waiterId, ITable table)
		{
			// A table whose RestaurantSection or its Id is null counts as removed and is skipped.
			if (IsRemoved(table))
				return;
			EnsureUserHasTable(waiterId, table);
		}

		private bool IsRemoved(ITable table)
		{
			return table.RestaurantSection?.Id == null;
		}
    
		private void EnsureUserHasTable(Guid waiterId, ITable table)
		{
			// A waiter's first table creates the list. Later tables are appended only if their id
			// is not already there, so ids stay unique.
			if (!_userTables.TryAdd(waiterId, new List<Guid> {table.Id}))
			{
				var userTables = _userTables[waiterId];
				if (!userTables.Contains(table.Id))
				{
					userTables.Add(table.Id);
				}
			}
		}

		public void Clear(Guid waiterId)
		{
			_userTables.TryRemove(waiterId, out var removedList);
		}
		
		public void ClearAll()
		{
			_userTables.Clear();
		}

		public IReadOnlyList<Guid> Get(Guid waiterId)
		{
			// An unknown waiter gets a new empty list rather than null.
			return _userTables.TryGetValue(waiterId, out var result) ? result : new List<Guid>();
		}
	}
}
