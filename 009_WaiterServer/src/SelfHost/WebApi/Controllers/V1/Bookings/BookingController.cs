/*
 * Exposes the booking repository's bookings over GET api/v1/bookings. Two actions share the empty
 * route, one with a filter parameter and one without, and both return the repository's Bookings
 * collection unchanged as an OK result.
 */
using System.Web.Http;
using WaiterServer.Infrastructure.Bookings;
using Waiter.Shared.Domain;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Bookings
{
    [RoutePrefix("api/v1/bookings")]
    public class BookingController : RestApiController
    {
        private readonly IBookingsRepository _bookingCache;

        public BookingController(IBookingsRepository bookingCache)
        {
            _bookingCache = bookingCache;
        }

        [Obsolete]
        [Route("")]
        [HttpGet]
        public IHttpActionResult GetBookings(string filter)
        {
            IReadOnlyCollection<Booking> bookings = _bookingCache.Bookings;
            return Ok(bookings);
        }

        [Route("")]
        [HttpGet]
        public IHttpActionResult GetBookings()
        {
            IReadOnlyCollection<Booking> bookings = _bookingCache.Bookings;
            return Ok(bookings);
        }
    }
}
