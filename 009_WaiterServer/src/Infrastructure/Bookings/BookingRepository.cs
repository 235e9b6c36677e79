/*
 * Keeps an in-memory, thread-safe map of open bookings keyed by their front id, fed by Update with
 * reserves from the front. Closed reserves are removed and known ones are rebuilt from the latest
 * data. Unknown ones are added only when they start within the last day or later. Stored entries
 * are Booking values built from the front data. TryGetByOrderId uses them only to find the id,
 * then asks the operation service for the full reserve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Waiter.Shared.Domain;
using WaiterServer.Application.Factories;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Bookings
{
    [Singleton(typeof(IBookingsRepository))]
    public class BookingRepository : IBookingsRepository
    {
        private readonly IOperationService _operationService;
        private readonly ILogger<BookingRepository> _logger;
    
        private readonly ConcurrentDictionary<Guid, Booking> _bookings;

        public BookingRepository(IOperationService operationService)
        {
            _operationService = operationService;
            _logger = LogHost.GetLogger<BookingRepository>();
            _bookings = new ConcurrentDictionary<Guid, Booking>();
        }

        public IReadOnlyCollection<Booking> Bookings => (IReadOnlyCollection<Booking>)_bookings.Values;

        /// <summary>
        /// This is the entry point for any front change. Closed status routes to removal, so
        /// AddOrUpdateOpenBooking never receives a closed reserve from here.
        /// </summary>
        public void Update(IReserve booking)
        {
            if (booking.Status == ReserveStatus.Closed)
            {
                Remove(booking.Id);
                return;
            }
            
            AddOrUpdateOpenBooking(booking);
        }

        public void AddOrUpdateOpenBooking(IReserve frontBooking)
        {
            EnsureBookingNotClosed(frontBooking);

            var exists = ExistsInRepository(frontBooking);
            // The time check applies only to bookings not yet stored; one already held is updated
            // whatever its start time.
            var isLastDayBooking = !exists && IsLastDayBooking(frontBooking);

            if (!exists && !isLastDayBooking)
            {
                return;
            }

            // Both factories ignore any previous value and build a fresh Booking from the front
            // data.
            var booking = _bookings.AddOrUpdate(frontBooking.Id, Add, UpdateNotClosed, frontBooking);

            var addedOrUpdated = exists ? "updated" : "added";

            _logger.LogInformation(
                "Bookings {Count}. {BookingType} {Id} {AddedOrUpdated}.",
                _bookings.Count,
                GetBookingType(booking),
                booking.Id,
                addedOrUpdated);
        }

        private static void EnsureBookingNotClosed(IReserve frontBooking)
        {
            if (frontBooking.Status == ReserveStatus.Closed)
            {
                throw new ArgumentException("Cannot update a booking in Closed status", nameof(frontBooking));
            }
        }

        private bool ExistsInRepository(IReserve frontBooking)
        {
            return _bookings.ContainsKey(frontBooking.Id);
        }

        /// <summary>
        /// With now at 10:00, a booking starting at 09:00 the day before (25 hours ago) is skipped,
        /// and one at 11:00 the day before (23 hours ago) is added.
        /// </summary>
        private static bool IsLastDayBooking(IReserve frontBooking)
        {
            var lastDay = DateTime.Now - TimeSpan.FromDays(1);
            return frontBooking.EstimatedStartTime > lastDay;
        }

        private Booking Add(Guid id, IReserve frontBooking)
        {
            return BookingFactory.Create(frontBooking);
        }

        private Booking UpdateNotClosed(Guid id, Booking _, IReserve frontBooking)
        {
            return BookingFactory.Create(frontBooking);
        }

        private void Remove(Guid id)
        {
            // An unknown id is ignored without logging.
            if (_bookings.TryRemove(id, out var removed))
            {
                _logger.LogInformation(
                    "Bookings {Count}. {BookingType} {Id} removed.",
                    _bookings.Count,
                    GetBookingType(removed),
                    id);
            }
        }

        private static string GetBookingType(Booking booking) => booking.IsBanquet ? "Banquet" : "Reserve";

        /// <summary>
        /// Scans all stored bookings. Returns null when no booking has that order id; otherwise
        /// returns the current reserve fetched by booking id.
        /// </summary>
        public IReserve TryGetByOrderId(Guid orderId)
        {
            var booking = _bookings.Values.FirstOrDefault(x => x.OrderId == orderId);
            return booking is null
                ? default
                : _operationService.GetReserveById(booking.Id);
        }
    }
}
