/*
 * Wraps a front-API removal type as a domain DeletionReason with the same id, name and comment
 * flag.
 */
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.Food;

namespace WaiterServer.Application.Factories
{
	public static class DeletionReasonFactory
	{
		public static DeletionReason Create(IRemovalType removalType)
			=> new DeletionReason(
					removalType.Id,
					removalType.Name,
					(WriteoffType)(byte)removalType.WriteoffType,
					removalType.CommentRequired);
	}
}
