/*
 * Applies the combo part of a submitted order to a front order through an edit session.
 * ProcessCombo copies each changed combo's skeleton products into the changed product list,
 * marking them as combo members. RemoveCombosIfNeeded deletes old combos the submission no longer
 * holds and syncs amounts of kept ones. AddCombos then maps the submitted products to cooking
 * stubs from the dictionary it is given and adds each combo or updates its items. AddCombos needs
 * guestStubs to hold a stub for the guest of every new combo.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using System.Linq;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.Orders.OrderEditors
{
    public static class ChangedCombo
    {
        /// <summary>
        /// Mutates the skeleton product objects in place, so they carry InCombo and ComboItemId
        /// when later read from Changed.Products. Running it twice on the same DTO adds each
        /// product twice. Changed.Products must be non-null whenever combos are present.
        /// </summary>
        public static void ProcessCombo(SaveOrderDto orders)
        {
            if (orders.Changed?.Combos != null)
            {
                foreach (var combo in orders.Changed.Combos)
                {
                    foreach (var product in combo.Skeleton)
                    {
                        product.Value.InCombo = true;
                        product.Value.ComboItemId = combo.ItemId;
                        orders.Changed.Products.Add(product.Value);
                    }
                }
            }
        }

        public static void RemoveCombosIfNeeded(ILogger logger, SaveOrderDto orders, IOrder oldOrder, IEditSession session)
        {
            if (oldOrder.Combos != null)
            {
                // A null combo list and an empty one both mean every old combo is deleted; a
                // non-empty list triggers the per-combo diff below.
                if (oldOrder.Combos.Count > 0 && orders.Changed.Combos == null)
                {
                    foreach (var combo in oldOrder.Combos)
                    {
                        logger.LogInformation($"Now will be removed combo Name='{combo.Name}', Id='{combo.Id}'");
                        session.DeleteOrderCombo(combo, oldOrder);
                    }
                }
                else if (oldOrder.Combos.Count > 0 && orders.Changed.Combos != null && orders.Changed.Combos.Count == 0)
                {
                    foreach (var combo in oldOrder.Combos)
                    {
                        logger.LogInformation($"Now will be removed combo Name='{combo.Name}', Id='{combo.Id}'");
                        session.DeleteOrderCombo(combo, oldOrder);
                    }
                }
                else if (orders.Changed.Combos != null)
                {
                    // Reached only when no wholesale delete ran above, so each combo is deleted
                    // at most once. A combo survives only if both Id and SourceActionId match.
                    var diff = oldOrder.Combos.Where(combo => !orders.Changed.Combos.Exists(assignedCombo => assignedCombo.Id == combo.Id && assignedCombo.SourceActionId == combo.SourceActionId));
                    // The Where query is lazy, so it is evaluated here for the count and again by
                    // the foreach.
                    logger.LogInformation($"RemovedCombos.Count='{diff?.Count()}'");
                    foreach (var item in diff)
                    {
                        logger.LogInformation($"Now will be removed combo Name='{item.Name}', Id='{item.Id}'");
                        session.DeleteOrderCombo(item, oldOrder);
                    }
                    foreach (var assignedCombo in orders.Changed.Combos)
                    {
                        // Matching also requires GuestId, so an existing combo whose guest changed
                        // gets no amount change here.
                        var combo = oldOrder.Combos.FirstOrDefault(orderCombo => orderCombo.GuestId == assignedCombo.GuestId && orderCombo.SourceActionId == assignedCombo.SourceActionId && orderCombo.Id == assignedCombo.Id);
                        if (combo != null && assignedCombo.Amount != combo.Amount)
                        {
                            session.ChangeComboAmount(assignedCombo.Amount, combo, oldOrder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each submitted combo, collects the cooking stubs of its skeleton products keyed by
        /// the skeleton key, then either adds the combo with fresh Guids or updates the existing
        /// one's items and amount.
        /// </summary>
        public static void AddCombos(ILogger logger, SaveOrderDto orders, IOrder oldOrder, IEditSession session, System.Collections.Generic.Dictionary<System.Guid, Brarovo.Front.Api.Editors.Stubs.IOrderGuestItemStub> guestStubs, System.Collections.Generic.Dictionary<System.Tuple<System.Guid, System.Guid, System.Guid, System.Guid>, Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub> listOfCookingStubs)
        {
            if (orders.Changed.Combos != null)
            {
                foreach (var assignedCombo in orders.Changed.Combos)
                {
                    var listProducts = new System.Collections.Generic.Dictionary<System.Guid, Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub>();
                    foreach (var orderProduct in assignedCombo.Skeleton)
                    {
                        // The key is (guest, combo item id, product id, product item id); a combo
                        // for guest G with skeleton product P (ComboItemId C, Id I) needs the key
                        // (G, C, P.ProductId, I). With no match the default pair's Value is null
                        // and the product is silently left out. The lookup scans the whole
                        // dictionary.
                        var value = listOfCookingStubs.FirstOrDefault(item => item.Key.Item1 == assignedCombo.GuestId && item.Key.Item2 == orderProduct.Value.ComboItemId && item.Key.Item3 == orderProduct.Value.ProductId && item.Key.Item4 == orderProduct.Value.Id).Value;
                        if (value != null)
                        {
                            logger.LogInformation("ProductName=" + PluginContext.Operations.GetProductById(orderProduct.Value.ProductId).Name + " added to combo " + assignedCombo.Name);
                            listProducts.Add(orderProduct.Key, value);
                        }
                    }
                    // Existence is judged by Id alone, while the amount lookup below also checks
                    // GuestId and SourceActionId.
                    if (oldOrder.Combos.All(combo => combo.Id != assignedCombo.Id))
                    {
                        session.AddOrderCombo(System.Guid.NewGuid(), assignedCombo.Name, assignedCombo.Amount, assignedCombo.Price, assignedCombo.SourceActionId, System.Guid.NewGuid(), listProducts, oldOrder, guestStubs[assignedCombo.GuestId]);
                    }
                    else
                    {
                        logger.LogInformation($"Combo with id='{assignedCombo.Id}' is existed. Now try update it..");
                        var newCombo = session.UpdateOrderComboItems(assignedCombo.Id, listProducts, oldOrder);
                        // The amount is compared against the old combo but changed on the combo
                        // returned by UpdateOrderComboItems.
                        var combo = oldOrder.Combos.FirstOrDefault(orderCombo => orderCombo.GuestId == assignedCombo.GuestId && orderCombo.SourceActionId == assignedCombo.SourceActionId && orderCombo.Id == assignedCombo.Id);
                        if (combo != null && assignedCombo.Amount != combo.Amount)
                        {
                            session.ChangeComboAmount(assignedCombo.Amount, newCombo, oldOrder);
                        }
                    }
                }
            }
        }
    }
}
