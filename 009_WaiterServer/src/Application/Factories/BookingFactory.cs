/*
 * Maps a front-API reservation to the shared domain Booking: it passes the id and the
 * reservation's tables, each converted by TableFactory.Create, to the constructor, then copies the
 * scalar fields and the comment.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;
using Waiter.Shared.Domain;

namespace WaiterServer.Application.Factories
{
	public static class BookingFactory
	{
		public static Booking Create(IReserve frontBooking)
		{
			return new Booking(frontBooking.Id,
				frontBooking.Tables.Select<ITable, Table>(TableFactory.Create).ToList())
			{
				EstimatedStartTime = frontBooking.EstimatedStartTime,
				GuestsCount = frontBooking.GuestsCount,
				Duration = frontBooking.Duration,
				Status = frontBooking.Status,
				OrderId = frontBooking.Order?.Id,
				IsBanquet = frontBooking.IsBanquet,
				ActivityType = frontBooking.ActivityType,
				Comment = frontBooking.Comment
			};
		}
	}
}
