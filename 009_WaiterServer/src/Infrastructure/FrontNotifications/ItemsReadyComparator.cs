/*
 * Finds kitchen items that became ready between an old and a new snapshot of an order, skipping
 * ones that look auto-completed. Order items are matched by Id. Separated modifiers count when
 * they are ready in the new snapshot but not in the old one's ready set. An item passes only with
 * a positive CookingTime or a cooking or processing span over ten seconds, so a five-second span
 * with zero CookingTime is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public static class ItemsReadyComparator {
		private static TimeSpan AutoCompletionThreshold { get; } = TimeSpan.FromSeconds(10);

		/// <summary>
		/// An item absent from oldOrder is never returned. A null start or finish time makes the
		/// span null, so the threshold test is false.
		/// </summary>
		public static IEnumerable<IOrderCookingItem> GetNewReadyItems(IOrder oldOrder, IOrder newOrder) {
			return newOrder.Items.OfType<IOrderCookingItem>()
				.Where(x => x.Status == OrderItemStatus.Ready)
				.Where(newItem => oldOrder.Items.Any(oldItem => oldItem.Id == newItem.Id && oldItem.Status != OrderItemStatus.Ready))
				.Where(x => x.CookingTime > TimeSpan.Zero || ((TimeSpan?) (x.CookingFinishTime - x.CookingStartTime) > AutoCompletionThreshold));
		}
		public static IEnumerable<IKitchenOrderModifierItem> GetNewReadyModifiers(IKitchenOrder oldOrder, IKitchenOrder newOrder) {
			return GetCompletedSeparatedModifiers(newOrder).Except(GetCompletedSeparatedModifiers(oldOrder))
				.Where(x => x.CookingTime > TimeSpan.Zero || ((TimeSpan?) (x.ProcessingCompleteTime - x.Processing1BeginTime) > AutoCompletionThreshold));
		}

		private static IEnumerable<IKitchenOrderModifierItem> GetCompletedSeparatedModifiers(IKitchenOrder order) {
			return GetSeparatedModifiers(order).Where(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Ready);
		}

		private static IEnumerable<IKitchenOrderModifierItem> GetSeparatedModifiers(IKitchenOrder order) {
			var productModifiers = order.Items.OfType<IKitchenOrderProductItem>().SelectMany(x => x.Modifiers).Where(x => x.IsSeparate);
			var dishModifiers = order.Items.OfType<IKitchenOrderCompoundItem>()
				.SelectMany(x => x.PrimaryComponent.Modifiers.Concat(x.SecondaryComponent?.Modifiers ?? Array.Empty<IKitchenOrderModifierItem>()).Concat(x.CommonModifiers))
				.Where(x => x.IsSeparate);

			return productModifiers.Concat(dishModifiers);
		}
	}
}
