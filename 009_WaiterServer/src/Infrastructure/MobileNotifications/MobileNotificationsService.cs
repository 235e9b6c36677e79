/*
 * Turns kitchen completion events and stock changes into mobile notifications by passing each one,
 * in sequence, to every injected notification provider. Completed dishes are grouped by the waiter
 * on each cooking item. Completed modifiers are grouped by the waiter of the order item that
 * carries their base modifier, searching product items first and compound items second. Both ready
 * paths send the order's first table with a list of (id, name) pairs per waiter, and they catch
 * and log any exception. The three stock methods pass their dish names straight through and let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Waiter.Shared;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    [Transient(typeof(IMobileNotificationsService))]
    public class MobileNotificationsService : IMobileNotificationsService
    {
        /// <summary>
        /// Providers are awaited one after another in enumeration order, so a provider that throws
        /// stops the ones after it for that call.
        /// </summary>
        private readonly IEnumerable<INotificationsProvider> notificationsProviders;
        private readonly ILogger<MobileNotificationsService> _logger;

        public MobileNotificationsService(IEnumerable<INotificationsProvider> notificationsProviders)
        {
            this.notificationsProviders = notificationsProviders;
            _logger = LogHost.GetLogger<MobileNotificationsService>();
        }

        public async Task SendDishesReady(
            IReadOnlyList<IOrderCookingItem> completedItems,
            IOrder order)
        {
            try
            {
                // Items without a waiter are dropped and the rest are grouped by waiter id. For
                // example, items A and B for waiter W1 and C for W2 give two sends: one with two
                // positions and one with one.
                var groupedItemsByWaiter = completedItems
                    .Where(item => item.Waiter != null)
                    .GroupBy(x => x.Waiter.Id);
                foreach (var cookingItems in groupedItemsByWaiter)
                {
                    var userId = cookingItems.Key;
                    // First throws when the order has no tables, and the catch below logs that
                    // with nothing sent.
                    var table = order.Tables.First();
                    var completedPositions = cookingItems.Select(x => (x.Id, x.GetProductName())).ToList();
                    _logger.LogInformation(
                        "Send {Count} DishesReady mobile notifications to {UserId}.", completedPositions.Count, userId);
                    await SendDishesReady(userId, table, completedPositions).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Because the whole loop sits inside the try, a failure for one waiter skips every
                // waiter grouped after it; the error is logged and not rethrown.
                _logger.LogError(ex, "Failed to send mobile notification for {CookingItemsAmount} dishes.",
                    completedItems.Count);
            }
        }

        public async Task SendModifiersReady(IReadOnlyList<IKitchenOrderModifierItem> completedModifiers, IOrder order)
        {
            try
            {
                // The table is read once before grouping, so an order without tables fails before
                // any modifier is looked up.
                var table = order.Tables.First();
                var modifiersGroupedByWaiter = GroupCompletedModifiersByWaiter(completedModifiers, order);
                foreach (var modifiers in modifiersGroupedByWaiter)
                {
                    var completedPositions = modifiers.Select(x => (x.Id, x.Product.Name)).ToList();
                    await SendDishesReady(modifiers.Key, table, completedPositions).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send mobile notification for {CookingItemsAmount} dishes.",
                    completedModifiers.Count);
            }
        }

        private static IEnumerable<IGrouping<Guid, IKitchenOrderModifierItem>> GroupCompletedModifiersByWaiter(
            IReadOnlyList<IKitchenOrderModifierItem> completedModifiers, IOrder order)
        {
            // Modifiers whose parent item or waiter cannot be found get Guid.Empty, and that group
            // is filtered out, so they produce no notification.
            return completedModifiers
                .GroupBy(x => GetWaiterIdForModifier(x, order))
                .Where(x => x.Key != Guid.Empty);
        }

        private static Guid GetWaiterIdForModifier(IKitchenOrderModifierItem modifierItem, IOrder order)
        {
            // Product items are searched before compound items, so if both carry the base modifier
            // id, the product item's waiter is used.
            var parentCookingItem =
                FindOrderProductItem(modifierItem, order) ??
                FindOrderCompoundItem(modifierItem, order);
            return parentCookingItem?.Waiter?.Id ?? Guid.Empty;
        }

        private async Task SendDishesReady(
            Guid userId,
            ITable table,
            IReadOnlyList<(Guid Id, string Name)> completedItems)
        {
            foreach (var subscriber in notificationsProviders)
            {
                await subscriber.SendDishesReady(userId, table, completedItems).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the first product item whose assigned modifiers include the modifier's base
        /// order modifier id, or null when none does.
        /// </summary>
        internal static IOrderCookingItem FindOrderProductItem(IKitchenOrderModifierItem modifierItem, IOrder order)
        {
            return order.Items
                .OfType<IOrderProductItem>()
                .FirstOrDefault(x =>
                    x.AssignedModifiers.Any(m => m.Id == modifierItem.BaseOrderModifierId));
        }

        internal static IOrderCookingItem FindOrderCompoundItem(IKitchenOrderModifierItem modifierItem, IOrder order)
        {
            return order.Items
                .OfType<IOrderCompoundItem>()
                .FirstOrDefault(x =>
                    x.PrimaryComponent.Modifiers.Any(m => m.Id == modifierItem.BaseOrderModifierId)
                    || x.SecondaryComponent?.Modifiers.Any(m => m.Id == modifierItem.BaseOrderModifierId) == true
                    || x.CommonModifiers.Any(m => m.Id == modifierItem.BaseOrderModifierId));
        }

        /// <summary>
        /// Unlike the two ready methods, the three stock methods have no try/catch, so a provider
        /// exception propagates to the caller.
        /// </summary>
        public async Task SendDishesOutOfStock(IReadOnlyList<string> dishes)
        {
            _logger.LogInformation("Send positions out of stock notification");
            foreach (var subscriber in notificationsProviders)
            {
                await subscriber.SendDishesOutOfStock(dishes).ConfigureAwait(false);
            }
        }

        public async Task SendDishesRunningOut(IReadOnlyList<string> dishes)
        {
            _logger.LogInformation("Send positions running out notification");
            foreach (var subscriber in notificationsProviders)
            {
                await subscriber.SendDishesRunningOut(dishes).ConfigureAwait(false);
            }
        }

        public async Task SendDishesBackInStock(IReadOnlyList<string> dishes)
        {
            _logger.LogInformation("Send positions back in stock notification");
            foreach (var subscriber in notificationsProviders)
            {
                await subscriber.SendDishesBackInStock(dishes);
            }
        }
    }
}
