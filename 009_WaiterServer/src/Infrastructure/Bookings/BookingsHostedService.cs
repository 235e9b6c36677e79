/*
 * Fills the bookings repository at host start with every reserve the front reports. Each one
 * passes through Update, so closed and older ones are filtered out. Stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Bookings
{
    public class BookingsHostedService : IHostedService
    {
        private IBookingsRepository _bookingsRepository;
        private readonly IOperationService _operations;
        private readonly ILogger<BookingsHostedService> _logger;

        public BookingsHostedService(IBookingsRepository reserveCache, IOperationService operations)
        {
            _bookingsRepository = reserveCache;
            _operations = operations;
            _logger = LogHost.GetLogger<BookingsHostedService>();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The load runs on the thread pool, and the returned task finishes when it ends. The
            // token only stops a run that has not begun yet.
            return Task.Run(() =>
            {
                foreach (var booking in _operations.GetReserves())
                {
                    _bookingsRepository.Update(booking);
                }

                _logger.LogInformation("Bookings are initialized.");
                return Task.CompletedTask;
            }, cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
