/*
 * At host start, loads every reservation from the operation service into the reserve cache on a
 * thread-pool task. Each one passes through AddUpdateRemoveReserve, so closed and past ones do not
 * end up cached. Stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Bookings
{
	public class ReservesHostedService : IHostedService
	{
		private readonly IReserveCache _reserveCache;
		private readonly IOperationService _operations;
		private readonly ILogger<ReservesHostedService> _logger = LogHost.GetLogger<ReservesHostedService>();

		public ReservesHostedService(IReserveCache reserveCache, IOperationService operations)
		{
			_reserveCache = reserveCache;
			_operations = operations;
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			// The token only stops the task from starting if it is already cancelled; the loop
			// does not check it.
			return Task.Run(() =>
			{
				var reserves = _operations.GetReserves();
				foreach (var reserve in reserves)
				{
					_reserveCache.AddUpdateRemoveReserve(reserve);
				}

				// The count covers all fetched reservations, including the ones the cache skipped.
				_logger.LogInformation($"Reserve cache initialized. All reserves count [{reserves.Count}].");

				return Task.CompletedTask;
			}, cancellationToken);
		}

		public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	}
}
