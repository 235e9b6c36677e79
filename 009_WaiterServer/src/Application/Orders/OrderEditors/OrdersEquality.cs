/*
 * Decides whether an order captured earlier still matches the current front order. When the front
 * revision is non-zero and equals the earlier revision, that settles it. Otherwise the front order
 * is converted to the domain model and compared field by field: status, guests, each guest's
 * products with modifiers, then combos with their skeleton items. Every comparer stops at the
 * first difference, logs it and sends one analytics event naming the changed property, so a call
 * yields at most one event. An order Id mismatch throws instead of reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Arbus.AppCenter;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ResftoData = Brarovo.Front.Api.Data;
using DomainOrder = Waiter.Shared.Domain.OrderAggregate.Order;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.Users;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Enums;

namespace WaiterServer.Application.Orders.OrderEditors
{
    [Obsolete]
    public static class OrdersEquality
    {
        /// <summary>
        /// Resolved from the global service provider on every read and not cached. Only the
        /// front-to-domain conversion uses it.
        /// </summary>
        private static IUserRepository UserRepository => Program.Services.GetRequiredService<IUserRepository>();

        /// <summary>
        /// Returns true either when the revisions match, or when the converted content has no
        /// difference the comparers check. Orders with revisions 5 and 6 can therefore still be
        /// equal.
        /// </summary>
        public static bool AreOrdersEqual(ILogger logger, DomainOrder original, ResftoData.Orders.IOrder frontOrder)
        {
            logger.LogInformation("Revisions for original order '{Revision1}' and current order '{Revision2}'.", original.Revision, frontOrder.Revision);

            // A front revision of 0 is never accepted as a match by itself. Two orders that both
            // carry revision 0 still go through the full content comparison.
            var equalnessIsAllowed = frontOrder.Revision != 0;

            // && binds tighter than ||, and the conversion only runs when the revision test fails.
            // Example: 5 and 5 skips conversion; 5 and 6, or 0 and 0, convert and compare content.
            var equal = original.Revision == frontOrder.Revision && equalnessIsAllowed ||
                        IsSameContent(logger, original, frontOrder.ToDomainOrder(UserRepository));

            logger.LogInformation("Original and current orders are {EqualOrNot}.", equal ? "equal" : "not equal");

            return equal;
        }

        /// <summary>
        /// Comparing different orders is a caller error, so it throws rather than returning false,
        /// and no analytics event is sent. Status is checked before guests, so a status change is
        /// the only difference reported even when guests also changed.
        /// </summary>
        private static bool IsSameContent(ILogger logger, DomainOrder original, DomainOrder current)
        {
            if (original.Id != current.Id)
            {
                throw new Exception("Orders are different. Unable to compare the orders.");
            }

            if (original.Status != current.Status)
            {
                logger.LogInformation($"Status changed from {original.Status} to {current.Status}");

                TrackChanged("Status");

                return false;
            }

            return AreGuestsEqual(logger, original, current);
        }

        /// <summary>
        /// Guests are matched by Id, not by position, so reordering alone is not a change. For each
        /// guest, products are checked before combos.
        /// </summary>
        private static bool AreGuestsEqual(ILogger logger, DomainOrder original, DomainOrder current)
        {
            if (original.Guests.Count != current.Guests.Count)
            {
                logger.LogInformation($"Guests.Count changed from {original.Guests.Count} to {current.Guests.Count}");

                TrackChanged("Guests.Count");
                return false;
            }

            foreach (var originalGuest in original.Guests)
            {
                // Linear search for each guest; the cost grows with the square of the guest count.
                var currentGuest = current.Guests.FirstOrDefault(x => x.Id == originalGuest.Id);

                if (currentGuest == null)
                {
                    logger.LogInformation("Guest {Id} not found in front order", originalGuest.Id);

                    TrackChanged("current guest is null");

                    return false;
                }

                if (!AreProductsEqual(logger, originalGuest, currentGuest))
                    return false;

                if (!AreCombosEqual(logger, originalGuest, currentGuest))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Products are matched by Id from the current side. Checks run in order: Amount, Deleted,
        /// Course, size scale, size Id, product Id, then modifiers, and the first mismatch is the
        /// one reported.
        /// </summary>
        private static bool AreProductsEqual(ILogger logger, Guest originalGuest, Guest currentGuest)
        {
            // Any count change fails here, so the loop, which looks up current products only, is
            // reached only when both lists have the same number of products.
            if (currentGuest.Products.Count != originalGuest.Products.Count)
            {
                logger.LogInformation($"{originalGuest.Id} Products.Count changed from {originalGuest.Products.Count} to {currentGuest.Products.Count}");

                TrackChanged("Guest.Products.Count");

                return false;
            }

            foreach (var currentProduct in currentGuest.Products)
            {
                var originalProduct = originalGuest.Products.FirstOrDefault(x => x.Id == currentProduct.Id);

                if (originalProduct == null)
                {
                    logger.LogInformation("Product {Id} for guest {Guestid} not found in original order.", currentProduct.Id, currentGuest.Id);

                    TrackChanged("Original product is null");

                    return false;
                }

                if (originalProduct.Amount != currentProduct.Amount)
                {
                    logger.LogInformation($"Guests[{originalProduct.Id}].Products[{currentProduct.Id}].Amount changed from {originalProduct.Amount} to {currentProduct.Amount}");

                    TrackChanged("Guests.Guest.Products.Product.Amount");

                    return false;
                }

                if (originalProduct.Deleted != currentProduct.Deleted)
                {
                    logger.LogInformation($"Guests[{originalProduct.Id}].Products[{currentProduct.Id}].Deleted changed from {originalProduct.Deleted} to {currentProduct.Deleted}");

                    TrackChanged("Guests.Guest.Products.Product.Deleted");

                    return false;
                }

                // Course is only compared when the original course is not CourseNumber.Default.
                // Example: original Default and current course 2 passes, while original 1 and
                // current 2 fails.
                if (originalProduct.Course != CourseNumber.Default && originalProduct.Course != currentProduct.Course)
                {
                    logger.LogInformation($"Guests[{originalProduct.Id}].Products[{currentProduct.Id}].Course changed from {originalProduct.Course} to {currentProduct.Course}");

                    TrackChanged("Guests.Guest.Products.Product.Course");

                    return false;
                }

                // With the null-conditional, two products without a size compare equal. A size on
                // one side only gives null against a value, which counts as a change.
                if (originalProduct.Size?.ScaleId != currentProduct.Size?.ScaleId)
                {
                    logger.LogInformation($"Guests[{originalProduct.Id}].Products[{currentProduct.Id}].Size.ScaleId changed from {originalProduct.Size?.ScaleId} to {currentProduct.Size?.ScaleId}");

                    TrackChanged("Guests.Guest.Products.Product.Size.ScaleId");

                    return false;
                }

                if (originalProduct.Size?.Id != currentProduct.Size?.Id)
                {
                    logger.LogInformation($"Guests[{originalProduct.Id}].Products[{currentProduct.Id}].Size.Id changed from {originalProduct.Size?.Id} to {currentProduct.Size?.Id}");

                    TrackChanged("Guests.Guest.Products.Product.Size.Id");

                    return false;
                }

                // Compares the catalogue product behind the order item, whereas the Id checked
                // above identifies the order item itself.
                if (originalProduct.Product.Id != currentProduct.Product.Id)
                {
                    logger.LogInformation($"Guests[{originalProduct.Id}].Products[{currentProduct.Id}].PrimaryProduct.Id changed from {originalProduct.Product.Id} to {currentProduct.Product.Id}");

                    TrackChanged("Guests.Guest.Products.Product.PrimaryProduct.Id");

                    return false;
                }

                // The current list is passed before the original, matching the parameter order of
                // AreModifiersEqual; swapping them would turn the logged from/to values around.
                if (!AreModifiersEqual(logger, currentProduct.Id, currentProduct.Modifiers, originalProduct.Modifiers))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Counts must match first. Then each original modifier is looked up in the current list by
        /// Id, and a missing one reaches IsModifierEqual as null, which reports it.
        /// </summary>
        private static bool AreModifiersEqual(ILogger logger, Guid orderItemId, IReadOnlyList<OrderModifier> currentModifiers, IReadOnlyList<OrderModifier> originalModifiers)
        {
            if (originalModifiers.Count != currentModifiers.Count)
            {
                logger.LogInformation($"OrderItem[{orderItemId}].Modifiers.Count changed from {originalModifiers.Count} to {currentModifiers.Count}");

                TrackChanged("Guests.Guest.Products.PrimaryAssignedModifiers.Count");
                return false;
            }

            foreach (var originalModifier in originalModifiers)
            {
                var currentModifier = currentModifiers.FirstOrDefault(x => x.Id == originalModifier.Id);

                if (!IsModifierEqual(logger, orderItemId, originalModifier, currentModifier))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks presence, Amount, Deleted and Product.Id in that order and reports only the first
        /// mismatch. The orderItemId is used only to label log lines.
        /// </summary>
        private static bool IsModifierEqual(ILogger logger, Guid orderItemId, OrderModifier originalModifier, OrderModifier currentModifier)
        {
            if (currentModifier == null)
            {
                logger.LogInformation($"OrderItem[{orderItemId}].PrimaryAssignedModifiers[{originalModifier.Id}] not found in currentModifier.");

                TrackChanged("Guests.Guest.Products.PrimaryAssignedModifiers.Modifier.CurrentModifier");

                return false;
            }

            if (originalModifier.Amount != currentModifier.Amount)
            {
                logger.LogInformation($"OrderItem[{orderItemId}].PrimaryAssignedModifiers[{originalModifier.Id}].Amount changed from {originalModifier.Amount} to {currentModifier.Amount}");

                TrackChanged("Guests.Guest.Products.PrimaryAssignedModifiers.Modifier.Amount");

                return false;
            }

            if (originalModifier.Deleted != currentModifier.Deleted)
            {
                logger.LogInformation($"OrderItem[{orderItemId}].PrimaryAssignedModifiers[{originalModifier.Id}].Deleted changed from {originalModifier.Deleted} to {currentModifier.Deleted}");

                TrackChanged("Guests.Guest.Products.PrimaryAssignedModifiers.Modifier.Deleted");

                return false;
            }

            if (originalModifier.Product.Id != currentModifier.Product.Id)
            {
                logger.LogInformation($"OrderItem[{orderItemId}].PrimaryAssignedModifiers[{originalModifier.Id}].Product.Id changed from {originalModifier.Product.Id} to {currentModifier.Product.Id}");

                TrackChanged("Guests.Guest.Products.PrimaryAssignedModifiers.Modifier.Product.Id");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Combos are matched by Id from the current side. Amount, Name, Price and SourceActionId
        /// are checked before the skeleton items are compared.
        /// </summary>
        private static bool AreCombosEqual(ILogger logger, Guest originalGuest, Guest currentGuest)
        {
            if (originalGuest.Combos.Count != currentGuest.Combos.Count)
            {
                logger.LogInformation($"Guests[{2}].Combos.Amount changed from {originalGuest.Combos.Count} to {currentGuest.Combos.Count}");

                TrackChanged("Guests.Guest.Combos.Amount");

                return false;
            }

            foreach (var currentCombo in currentGuest.Combos)
            {
                var originalCombo = originalGuest.Combos.FirstOrDefault(x => x.Id == currentCombo.Id);

                if (originalCombo == null)
                {
                    logger.LogInformation("Combo {Id} for guest {Guestid} not found in original order", currentCombo.Id, currentGuest.Id);

                    TrackChanged("Original combo is null");

                    return false;
                }

                if (originalCombo.Amount != currentCombo.Amount)
                {
                    logger.LogInformation($"Combos[{currentCombo.Id}].Amount changed from {originalCombo.Amount} to {currentCombo.Amount}");

                    TrackChanged("Guests.Guest.Combos.Combo.Amount");

                    return false;
                }

                if (originalCombo.Name != currentCombo.Name)
                {
                    logger.LogInformation($"Combos[{currentCombo.Id}].Name changed from {originalCombo.Name} to {currentCombo.Name}");

                    TrackChanged("Guests.Guest.Combos.Combo.Name");

                    return false;
                }

                if (originalCombo.Price != currentCombo.Price)
                {
                    logger.LogInformation($"Combos[{currentCombo.Id}].Price changed from {originalCombo.Price} to {currentCombo.Price}");

                    TrackChanged("Guests.Guest.Combos.Combo.Price");

                    return false;
                }

                if (originalCombo.SourceActionId != currentCombo.SourceActionId)
                {
                    logger.LogInformation($"Combos[{currentCombo.Id}].SourceActionId changed from {originalCombo.SourceActionId} to {currentCombo.SourceActionId}");

                    TrackChanged("Guests.Guest.Combos.Combo.SourceActionId");

                    return false;
                }

                // A null skeleton on one side only gives counts that differ, so it counts as a
                // change; when both are null the loop below has nothing to compare.
                if (originalCombo.Skeleton?.Count != currentCombo.Skeleton?.Count)
                {
                    logger.LogInformation($"Combos[{currentCombo.Id}].Skeleton.Count changed from {originalCombo.Skeleton?.Count} to {currentCombo.Skeleton?.Count}");

                    TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Count");

                    return false;
                }

                // Inside this loop the original skeleton is never null. A non-null current
                // skeleton against a null original gives different counts, which returns above, so
                // TryGetValue below cannot run on null.
                foreach (var currentSkeleton in currentCombo.Skeleton ?? new Dictionary<Guid, OrderProduct>())
                {
                    if (!originalCombo.Skeleton.TryGetValue(currentSkeleton.Key, out var originalSkeleton))
                    {
                        logger.LogInformation("Skeleton {Id} for combo {ComboId} not found in original combo", currentSkeleton.Key, currentCombo.Id);

                        TrackChanged("Original originalSkel is null");

                        return false;
                    }

                    if (originalSkeleton.Amount != currentSkeleton.Value.Amount)
                    {
                        logger.LogInformation($"ComboSkeleton[{currentSkeleton.Value.Id}].Amount changed from {originalSkeleton.Amount} to {currentSkeleton.Value.Amount}");

                        TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Skelet.Amount");

                        return false;
                    }

                    if (originalSkeleton.Deleted != currentSkeleton.Value.Deleted)
                    {
                        logger.LogInformation($"ComboSkeleton[{currentSkeleton.Value.Id}].Deleted changed from {originalSkeleton.Deleted} to {currentSkeleton.Value.Deleted}");

                        TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Skelet.Deleted");

                        return false;
                    }

                    // Unlike loose products, skeleton items compare Course without exempting
                    // CourseNumber.Default, so any course change counts.
                    if (originalSkeleton.Course != currentSkeleton.Value.Course)
                    {
                        logger.LogInformation($"ComboSkeleton[{currentSkeleton.Value.Id}].Course changed from {originalSkeleton.Course} to {currentSkeleton.Value.Course}");

                        TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Skelet.Course");

                        return false;
                    }

                    if (originalSkeleton.Size?.ScaleId != currentSkeleton.Value.Size?.ScaleId)
                    {
                        logger.LogInformation($"ComboSkeleton[{currentSkeleton.Value.Id}].Size.ScaleId changed from {originalSkeleton.Size?.ScaleId} to {currentSkeleton.Value.Size?.ScaleId}");

                        TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Skelet.Size.ScaleId");

                        return false;
                    }

                    if (originalSkeleton.Size?.Id != currentSkeleton.Value.Size?.Id)
                    {
                        logger.LogInformation($"ComboSkeleton[{currentSkeleton.Value.Id}].Size.Id changed from {originalSkeleton.Size?.Id} to {currentSkeleton.Value.Size?.Id}");

                        TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Skelet.Size.Id");

                        return false;
                    }

                    // Product is null-tolerant here: two skeleton items without a product compare
                    // equal, while a product on one side only counts as a change.
                    if (originalSkeleton.Product?.Id != currentSkeleton.Value.Product?.Id)
                    {
                        logger.LogInformation($"ComboSkeleton[{currentSkeleton.Value.Id}].PrimaryProduct.Id changed from {originalSkeleton.Product?.Id} to {currentSkeleton.Value.Product?.Id}");

                        TrackChanged("Guests.Guest.Combos.Combo.Skeleton.Skelet.PrimaryProduct.Id");

                        return false;
                    }

                    // Modifier differences inside a skeleton item are logged under the original
                    // skeleton item's Id.
                    if (!AreModifiersEqual(logger, originalSkeleton.Id, currentSkeleton.Value.Modifiers, originalSkeleton.Modifiers))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each detected difference sends exactly one event, passing "Order", "Changed" and the
        /// property path string to Analytics.TrackEvent. The comparer that calls it returns false
        /// right after.
        /// </summary>
        private static void TrackChanged(string changedProperty)
        {
            Analytics.TrackEvent("Order", "Changed", changedProperty);
        }
    }
}
