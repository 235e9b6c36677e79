/*
 * Keeps reservations in memory in two maps keyed by reservation id: status New, and every other
 * non-closed status. AddUpdateRemoveReserve is the general entry point. It removes closed
 * reservations, re-inserts those starting today or later, and leaves older ones untouched.
 * AddOrUpdate removes the id from both maps before inserting, so a status change moves the
 * reservation between maps. The order-id lookup searches the cached copies, then fetches the live
 * reservation by id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;

using Waiter.Shared.Domain;

using WaiterServer.Application.Factories;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Bookings
{
	[Singletone(typeof(IReserveCache))]
	public class ReserveCache : IReserveCache
	{
		private readonly ConcurrentDictionary<Guid, Reserve> _newReserves = new();
		private readonly ConcurrentDictionary<Guid, Reserve> _startedReserves = new();
		private readonly IOperationService _operationService;

		/// <summary>
		/// ConcurrentDictionary.Values returns a snapshot taken at the moment of reading, so later
		/// changes do not appear in a collection already obtained.
		/// </summary>
		public IReadOnlyCollection<Reserve> NewReserves => (IReadOnlyCollection<Reserve>)_newReserves.Values;
		public IReadOnlyCollection<Reserve> StartedReserves => (IReadOnlyCollection<Reserve>)_startedReserves.Values;

		public ReserveCache(IOperationService operationService)
		{
			_operationService = operationService;
		}

		private readonly ILogger<ReserveCache> _logger = LogHost.GetLogger<ReserveCache>();

		public void AddUpdateRemoveReserve(IReserve frontReserve)
		{
			if (frontReserve.Status == ReserveStatus.Closed)
			{
				TryRemoveInternal(frontReserve.Id);
			}
			else if (frontReserve.EstimatedStartTime >= DateTime.Today)
			{
				AddOrUpdate(frontReserve);
			}
		}

		public void AddOrUpdate(IReserve frontReserve)
		{
			if (frontReserve.Status == ReserveStatus.Closed)
				throw new ArgumentException($"Reserve in status {nameof(ReserveStatus.Closed)} is not allowed.", nameof(frontReserve));

			// Removing first leaves the id in just one map after a status change, and it lets the
			// following TryAdd succeed because the id is no longer present.
			TryRemoveInternal(frontReserve.Id);

			if (frontReserve.Status == ReserveStatus.New)
			{
				_newReserves.TryAdd(frontReserve.Id, ReserveFactory.Create(frontReserve));
			}
			else
			{
				_startedReserves.TryAdd(frontReserve.Id, ReserveFactory.Create(frontReserve));
			}

			_logger.LogInformation(
				"Reserve '{Id}' added or updated. Reserves: new {NewReservesCount}, started {StartedReservesCount}.",
				frontReserve.Id, _newReserves.Count, _startedReserves.Count);
		}

		// ReSharper disable once InconsistentNaming
		public void TryRemoveInternal(Guid reserveId)
		{
			// The || short-circuits, so the started map is checked only when the id was not in the
			// new map. Nothing is logged when neither map held the id.
			if (_newReserves.TryRemove(reserveId, out _) ||
				_startedReserves.TryRemove(reserveId, out _))
				_logger.LogInformation(
					"Reserve '{reserveId}' removed. Reserves: new '{NewReservesCount}', started '{StartedReservesCount}'.",
					reserveId, _newReserves.Count, _startedReserves.Count);
		}

		public IReserve? TryGetReserveByOrderId(Guid orderId)
		{
			// Started reservations are searched before new ones, and the first one with the order
			// id wins. Without a cached match the result is null; otherwise it is the reservation
			// returned by the operation service for that id.
			var cahedReserve = _startedReserves.Values.Concat(_newReserves.Values).FirstOrDefault(x => x.OrderId == orderId);
			if (cahedReserve == null) return null;

			return _operationService.GetReserveById(cahedReserve.Id);
		}
	}
}
