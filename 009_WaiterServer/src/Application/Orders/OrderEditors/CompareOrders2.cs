/*
 * Decides whether an order held by the server matches an order received through the front API,
 * logging the first difference it finds. Compare first trusts equal nonzero revisions; otherwise
 * it converts the incoming order with OrderFactory.Create and hands both domain orders to
 * Compare2. Compare2 walks the two orders in parallel, level by level: order fields, guests, their
 * products and modifiers, then combos, their skeleton entries and those entries' modifiers. Items
 * at every level are matched by index, and any mismatch is logged with its path and ends the walk
 * with false. Compare2 also replaces null Modifiers lists on the original order with empty lists,
 * so the caller's order can change even when the result is false.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Waiter.Shared.Domain;
using Waiter.Shared.Enums;
using WaiterServer.Application.Factories;

namespace WaiterServer.Application.Orders.OrderEditors
{
    /// <summary>
    /// Keeps no state of its own; everything flows through the parameters. The only write goes to
    /// the original order passed to Compare2.
    /// </summary>
    public static class CompareOrders2
    {
        /// <summary>
        /// Returns true when the stored order and the incoming order count as the same, either by
        /// revision or by content. The stored order is the one that may be mutated.
        /// </summary>
        public static bool Compare(ILogger logger, Order original, Brarovo.Front.Api.Data.Orders.IOrder frontOrder)
        {
            // Equal revisions settle the question only when they are nonzero: 5 and 5 returns true
            // without looking at content, while 0 and 0 falls through. Checking
            // frontOrder.Revision alone is enough, because the two values are already equal here.
            if (original.Revision == frontOrder.Revision && frontOrder.Revision != 0)
            {
                logger.LogInformation($"Orders' revisions are equal {original.Revision} = {frontOrder.Revision}.");
                return true;
            }

            // Both branches only choose the log text; in every case the code goes on to the
            // content comparison below.
            if (original.Revision == 0 && frontOrder.Revision == 0)
            {
                logger.LogInformation($"Orders revisions are 0. Processing orders' content.");
            }
            else
            {
                logger.LogInformation($"Orders revisions are not equal ({original.Revision}={frontOrder.Revision}). Processing orders' content.");
            }
            // The incoming order is converted so that both sides have the Order shape Compare2
            // expects. The original is passed as is, so Compare2's null-list replacement lands on
            // the caller's object.
            if (Compare2(logger, original, OrderFactory.Create(frontOrder)))
            {
                logger.LogInformation("Orders are equal by content.");
                return true;
            }

            logger.LogInformation("Orders contents are different.");
            return false;
        }


        /// <summary>
        /// Compares two domain orders field by field and stops at the first mismatch, so only one
        /// difference is ever logged. The order of the checks below decides which difference that
        /// is when several exist.
        /// </summary>
        public static bool Compare2(ILogger logger, Order original, Order current)
        {
            // Local rule for item statuses, shared by products and skeleton entries. Most status
            // changes are ignored.
            bool CompareOrderItemStatuses(OrderItemStatusInternal a, OrderItemStatusInternal b)
            {
                // Only a move away from the enum's default value counts as a change. With default
                // as 0: (0, 1) returns false, (1, 0) returns true, (1, 2) returns true, and (0, 0)
                // returns true.
                if (a == default(OrderItemStatusInternal) && b > default(OrderItemStatusInternal))
                {
                    return false;
                }
                return true;
            }

            // Order-level fields are checked before any nested data. A different Id therefore ends
            // the walk without examining guests.
            if (original.Id != current.Id)
            {
                logger.LogInformation($"Id changed from {original.Id} to {current.Id}");
                return false;
            }
            if (original.Status != current.Status)
            {
                logger.LogInformation($"Status changed from {original.Status} to {current.Status}");
                return false;
            }
            if (original.WaiterId != current.WaiterId)
            {
                logger.LogInformation($"WaiterId changed from {original.WaiterId} to {current.WaiterId}");
                return false;
            }
            // The counts are checked before the loop so that current.Guests[i] is always in range
            // while i runs over the original's guests.
            if (original.Guests.Count != current.Guests.Count)
            {
                logger.LogInformation($"Guests.Count changed from {original.Guests.Count} to {current.Guests.Count}");
                return false;
            }
            // Guests are paired by position, not by Id. The same guests in a different order show
            // up as an Id change at the first swapped index.
            for (var i = 0; i < original.Guests.Count; i++)
            {
                if (original.Guests[i].Id != current.Guests[i].Id)
                {
                    logger.LogInformation($"Guests[{i}].Id changed from {original.Guests[i].Id} to {current.Guests[i].Id}");
                    return false;
                }
                if (original.Guests[i].Products.Count != current.Guests[i].Products.Count)
                {
                    logger.LogInformation($"Guests[{i}].Products.Count changed from {original.Guests[i].Products.Count} to {current.Guests[i].Products.Count}");
                    return false;
                }
                // Products are paired by index in the same way. The count check just above keeps j
                // valid for the current guest.
                for (var j = 0; j < original.Guests[i].Products.Count; j++)
                {
                    // Each product is checked in a fixed order: Amount, Deleted, Course, Size, Id,
                    // Product.Id, Status, and then its modifiers.
                    if (original.Guests[i].Products[j].Amount != current.Guests[i].Products[j].Amount)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Amount changed from {original.Guests[i].Products[j].Amount} to {current.Guests[i].Products[j].Amount}");
                        return false;
                    }
                    if (original.Guests[i].Products[j].Deleted != current.Guests[i].Products[j].Deleted)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Deleted changed from {original.Guests[i].Products[j].Deleted} to {current.Guests[i].Products[j].Deleted}");
                        return false;
                    }
                    if (original.Guests[i].Products[j].Course != current.Guests[i].Products[j].Course)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Course changed from {original.Guests[i].Products[j].Course} to {current.Guests[i].Products[j].Course}");
                        return false;
                    }
                    // With ?. a null Size yields null, so two null Sizes compare equal. A null
                    // Size on one side against a Size on the other differs whenever that Size's
                    // ScaleId is non-null.
                    if (original.Guests[i].Products[j].Size?.ScaleId != current.Guests[i].Products[j].Size?.ScaleId)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Size.ScaleId changed from {original.Guests[i].Products[j].Size?.ScaleId} to {current.Guests[i].Products[j].Size?.ScaleId}");
                        return false;
                    }
                    if (original.Guests[i].Products[j].Size?.Id != current.Guests[i].Products[j].Size?.Id)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Size.Id changed from {original.Guests[i].Products[j].Size?.Id} to {current.Guests[i].Products[j].Size?.Id}");
                        return false;
                    }
                    if (original.Guests[i].Products[j].Id != current.Guests[i].Products[j].Id)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Id changed from {original.Guests[i].Products[j].Id} to {current.Guests[i].Products[j].Id}");
                        return false;
                    }
                    // The log labels this PrimaryProduct, and the modifier checks below log
                    // PrimaryAssignedModifiers. The properties actually read are Product and
                    // Modifiers, which matters when matching log lines to code.
                    if (original.Guests[i].Products[j].Product.Id != current.Guests[i].Products[j].Product.Id)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].PrimaryProduct.Id changed from {original.Guests[i].Products[j].Product.Id} to {current.Guests[i].Products[j].Product.Id}");
                        return false;
                    }
                    // Goes through the local rule, so for example a status moving from a
                    // non-default value to another non-default value does not make the orders
                    // differ.
                    if (!CompareOrderItemStatuses(original.Guests[i].Products[j].Status, current.Guests[i].Products[j].Status))
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].Status changed from {original.Guests[i].Products[j].Status} to {current.Guests[i].Products[j].Status}");
                        return false;
                    }
                    // Replaces a null list on the original with an empty one so its Count can be
                    // read. As a result, null on the original and an empty list on the current
                    // compare as equal, and the replacement stays on the caller's order after the
                    // call.
                    if (original.Guests[i].Products[j].Modifiers == null)
                    {
                        original.Guests[i].Products[j].Modifiers = new System.Collections.Generic.List<OrderModifier>();
                    }

                    // The count check guarantees that k stays in range for the current product's
                    // modifiers.
                    if (original.Guests[i].Products[j].Modifiers.Count != current.Guests[i].Products[j].Modifiers.Count)
                    {
                        logger.LogInformation($"Guests[{i}].Products[{j}].PrimaryAssignedModifiers.Count changed from {original.Guests[i].Products[j].Modifiers.Count} to {current.Guests[i].Products[j].Modifiers.Count}");
                        return false;
                    }
                    // Modifiers are paired by index and compared on Id, Amount, Deleted and
                    // Product.Id, in that order.
                    for (var k = 0; k < original.Guests[i].Products[j].Modifiers.Count; k++)
                    {
                        if (original.Guests[i].Products[j].Modifiers[k].Id != current.Guests[i].Products[j].Modifiers[k].Id)
                        {
                            logger.LogInformation($"Guests[{i}].Products[{j}].PrimaryAssignedModifiers[{k}].Id changed from {original.Guests[i].Products[j].Modifiers[k].Id} to {current.Guests[i].Products[j].Modifiers[k].Id}");
                            return false;
                        }
                        if (original.Guests[i].Products[j].Modifiers[k].Amount != current.Guests[i].Products[j].Modifiers[k].Amount)
                        {
                            logger.LogInformation($"Guests[{i}].Products[{j}].PrimaryAssignedModifiers[{k}].Amount changed from {original.Guests[i].Products[j].Modifiers[k].Amount} to {current.Guests[i].Products[j].Modifiers[k].Amount}");
                            return false;
                        }
                        if (original.Guests[i].Products[j].Modifiers[k].Deleted != current.Guests[i].Products[j].Modifiers[k].Deleted)
                        {
                            logger.LogInformation($"Guests[{i}].Products[{j}].PrimaryAssignedModifiers[{k}].Deleted changed from {original.Guests[i].Products[j].Modifiers[k].Deleted} to {current.Guests[i].Products[j].Modifiers[k].Deleted}");
                            return false;
                        }
                        if (original.Guests[i].Products[j].Modifiers[k].Product.Id != current.Guests[i].Products[j].Modifiers[k].Product.Id)
                        {
                            logger.LogInformation($"Guests[{i}].Products[{j}].PrimaryAssignedModifiers[{k}].Product.Id changed from {original.Guests[i].Products[j].Modifiers[k].Product.Id} to {current.Guests[i].Products[j].Modifiers[k].Product.Id}");
                            return false;
                        }
                    }
                }
                // Treats a null Combos list as empty: null against an empty list is equal, while
                // null against two combos reports 0 changed to 2.
                if ((original.Guests[i].Combos?.Count ?? 0) != (current.Guests[i].Combos?.Count ?? 0))
                {
                    logger.LogInformation($"Guests[{i}].Combos.Count changed from {original.Guests[i].Combos?.Count ?? 0} to {current.Guests[i].Combos?.Count ?? 0}");
                    return false;
                }
                // The bound is a nullable int. When the original's Combos is null, the lifted
                // comparison is false and the loop does not run. Because the counts already
                // matched, the current guest then has no combos either.
                for (var j = 0; j < original.Guests?[i].Combos?.Count; j++)
                {
                    if (original.Guests[i].Combos[j].Amount != current.Guests[i].Combos[j].Amount)
                    {
                        logger.LogInformation($"Guests[{i}].Combos[{j}].Amount changed from {original.Guests[i].Combos[j].Amount} to {current.Guests[i].Combos[j].Amount}");
                        return false;
                    }
                    // Combos are also compared on Name, Price and SourceActionId; products have
                    // none of these checks.
                    if (original.Guests[i].Combos[j].Name != current.Guests[i].Combos[j].Name)
                    {
                        logger.LogInformation($"Guests[{i}].Combos[{j}].Name changed from {original.Guests[i].Combos[j].Name} to {current.Guests[i].Combos[j].Name}");
                        return false;
                    }
                    if (original.Guests[i].Combos[j].Id != current.Guests[i].Combos[j].Id)
                    {
                        logger.LogInformation($"Guests[{i}].Combos[{j}].Id changed from {original.Guests[i].Combos[j].Id} to {current.Guests[i].Combos[j].Id}");
                        return false;
                    }
                    if (original.Guests[i].Combos[j].Price != current.Guests[i].Combos[j].Price)
                    {
                        logger.LogInformation($"Guests[{i}].Combos[{j}].Price changed from {original.Guests[i].Combos[j].Price} to {current.Guests[i].Combos[j].Price}");
                        return false;
                    }
                    // This is the last scalar combo field checked before the skeleton entries.
                    if (original.Guests[i].Combos[j].SourceActionId != current.Guests[i].Combos[j].SourceActionId)
                    {
                        logger.LogInformation($"Guests[{i}].Combos[{j}].SourceActionId changed from {original.Guests[i].Combos[j].SourceActionId} to {current.Guests[i].Combos[j].SourceActionId}");
                        return false;
                    }


                    // A null Skeleton on one side and a non-null one on the other give different
                    // counts here, so that case is reported as a change. The loop below is skipped
                    // when both sides have no Skeleton.
                    if (original.Guests[i].Combos[j].Skeleton?.Count != current.Guests[i].Combos[j].Skeleton?.Count)
                    {
                        logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton.Count changed from {original.Guests[i].Combos[j].Skeleton?.Count} to {current.Guests[i].Combos[j].Skeleton?.Count}");
                        return false;
                    }
                    // Skeleton elements are key/value pairs matched by their position in
                    // enumeration, fetched with ElementAt(k) on both sides. The same keys
                    // enumerated in a different order are reported as a change at the first
                    // differing position.
                    for (var k = 0; k < original.Guests[i].Combos[j].Skeleton?.Count; k++)
                    {
                        // The key is checked before any field of its value, so a positional
                        // mismatch is reported as a key change.
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Key != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Key)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}] changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Key} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Key}");
                            return false;
                        }
                        // The value fields follow the same sequence as for products: Amount,
                        // Deleted, Course, Size, Id, Product, Status. The skeleton entry adds a
                        // comment check after these.
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Amount != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Amount)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Amount changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Amount} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Amount}");
                            return false;
                        }
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Deleted != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Deleted)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Deleted changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Deleted} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Deleted}");
                            return false;
                        }
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Course != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Course)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Course changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Course} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Course}");
                            return false;
                        }
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.ScaleId != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.ScaleId)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Size.ScaleId changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.ScaleId} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.ScaleId}");
                            return false;
                        }
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.Id != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.Id)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Size.Id changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.Id} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Size?.Id}");
                            return false;
                        }
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Id != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Id)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Id changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Id} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Id}");
                            return false;
                        }
                        // Product is read with ?. here, so two entries without a Product compare
                        // equal.
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Product?.Id != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Product?.Id)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].PrimaryProduct.Id changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Product?.Id} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Product?.Id}");
                            return false;
                        }
                        // Uses the same default-to-higher status rule as the product check.
                        if (!CompareOrderItemStatuses(original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Status, current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Status))
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Status changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Status} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Status}");
                            return false;
                        }
                        // The comment text is compared only for skeleton entries. A missing
                        // CommentForDtoOnly yields null, so null against a non-null comment is a
                        // change, while null against null is equal.
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.CommentForDtoOnly?.Comment != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.CommentForDtoOnly?.Comment)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].Comment.Comment changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.CommentForDtoOnly?.Comment} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.CommentForDtoOnly?.Comment}");
                            return false;
                        }
                        // Applies the same null-to-empty replacement as for products, this time on
                        // the skeleton value object inside the original order.
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers == null)
                        {
                            original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers = new System.Collections.Generic.List<OrderModifier>();
                        }

                        // The count check keeps m in range for the current entry's modifier list.
                        if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers.Count != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers.Count)
                        {
                            logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].PrimaryAssignedModifiers.Count changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers.Count} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers.Count}");
                            return false;
                        }
                        // Skeleton modifiers are paired by index and compared on Id, Amount,
                        // Deleted and Product.Id, mirroring the product modifier loop.
                        for (var m = 0; m < original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers.Count; m++)
                        {
                            if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Id != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Id)
                            {
                                logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].PrimaryAssignedModifiers[{m}].Id changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Id} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Id}");
                                return false;
                            }
                            if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Amount != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Amount)
                            {
                                logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].PrimaryAssignedModifiers[{m}].Amount changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Amount} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Amount}");
                                return false;
                            }
                            if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Deleted != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Deleted)
                            {
                                logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].PrimaryAssignedModifiers[{m}].Deleted changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Deleted} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Deleted}");
                                return false;
                            }
                            // Product is read without ?. on both sides here, the same as in the
                            // product modifier loop.
                            if (original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Product.Id != current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Product.Id)
                            {
                                logger.LogInformation($"Guests[{i}].Combos[{j}].Skeleton[{k}].PrimaryAssignedModifiers[{m}].Product.Id changed from {original.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Product.Id} to {current.Guests[i].Combos[j].Skeleton.ElementAt(k).Value.Modifiers[m].Product.Id}");
                                return false;
                            }
                        }

                    }
                }
            }
            // Reached only when every compared field matched. Beyond the combo count, combo data
            // for guests whose stored Combos is empty or null was never examined.
            return true;
        }

    }
}
