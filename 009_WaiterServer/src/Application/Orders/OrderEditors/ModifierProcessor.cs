/*
 * Brings an order's cooking items in line with a saved product description by adding, resizing or
 * deleting modifier items through an edit session. Modifiers are matched by Id: front modifiers
 * missing from the saved product are deleted, matched ones have their amount changed when it
 * differs, and saved modifiers with no front match are added. For compound items, common and
 * primary-component modifiers are compared together, and each modifier goes on the primary
 * component or on the compound item depending on whether the dish template lists its product as
 * splittable. AddNewModifiers applies the same placement rule to newly created items.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using Waiter.Shared.Domain;
using Waiter.Shared.Dto;
using IProduct = Brarovo.Front.Api.Data.Assortment.IProduct;
using IProductGroup = Brarovo.Front.Api.Data.Assortment.IProductGroup;

namespace WaiterServer.Application.Orders.OrderEditors
{
    /// <summary>
    /// Обработчик модификаторов
    /// при том добавляет, меняет количество и удаляет
    /// </summary>
    public static class ModifierProcessor
    {
        /// <summary>
        /// Process modifiers for cooking item (for ProductItem or CompoundItem)
        /// </summary>
        public static void ProcessModifiersForCookingItem(IOrderCookingItem currentProductInFrontOrder, SavedOrderProduct currentProduct, IOrder oldOrder, ILogger logger, IEditSession session, IOperationService operationService)
        {
            // Only product items and compound items are handled; any other cooking item type
            // passes through with no changes.
            switch (currentProductInFrontOrder)
            {
                case IOrderProductItem frontOrderProductItem:
                {
                    // Each front modifier is either kept, with a possible amount change, or
                    // deleted when the saved product no longer lists its Id.
                    var existingModifiers = frontOrderProductItem.AssignedModifiers;
                    foreach (var oldMod in existingModifiers)
                    {
                        //изменённые и существующие модификаторы
                        if (currentProduct.Modifiers.Any(nm => nm.Id == oldMod.Id))
                        {
                            // First cannot fail here because the Any check above found a match; if
                            // several saved modifiers share the Id, only the first is used.
                            var newMod = currentProduct.Modifiers.First(m => m.Id == oldMod.Id);

                            // Absolute-amount modifiers are compared directly, because their
                            // amount does not scale with the item amount.
                            if (newMod.IsAbsoluteAmount)
                            {
                                //if the amount has changed, update it
                                if (newMod.Amount != oldMod.Amount)
                                {
                                    session.ChangeOrderModifierItemAmount(newMod.Amount, oldOrder, frontOrderProductItem, oldMod);
                                    // Microsoft.Extensions.Logging binds arguments to placeholders
                                    // by position, not by the number inside the braces, so {2}
                                    // receives the product name.
                                    logger.LogInformation("Changed modifier {2} independent amount from {0} to {1}", oldMod.Product.Name, oldMod.Amount, newMod.Amount);
                                }
                            }
                            else
                            {
                                //множитель модификатора тот же, что и множитель продукта
                                //if the amount has changed, update it
                                var modOldAmount = oldMod.Amount / frontOrderProductItem.Amount;
                                // The old amount is taken as modifier amount divided by item
                                // amount, e.g. modifier amount 4 with item amount 2 gives 2,
                                // which is then compared with the saved amount.
                                if (newMod.Amount != modOldAmount)
                                {
                                    // The saved amount is handed to the session as is, and unlike
                                    // the absolute branch no log entry is written.
                                    session.ChangeOrderModifierItemAmount(newMod.Amount, oldOrder, frontOrderProductItem, oldMod);
                                }
                            }
                        }
                        else
                        {
                            //remove old modifier
                            session.DeleteOrderModifierItem(oldOrder, frontOrderProductItem, oldMod);
                        }
                    }
                    // Saved modifiers whose Id has no match among the front item's modifiers are
                    // new and are added to the item.
                    foreach (var newMod in currentProduct.Modifiers)
                    {
                        //add new modifiers
                        if (existingModifiers.All(om => om.Id != newMod.Id))
                        {
                            // The product lookup uses the saved modifier's SimpleId, not the Id
                            // used for matching above.
                            var modifierProduct = operationService.GetProductById(newMod.SimpleId);
                            // Guid.Empty marks a modifier with no group, which is passed on as a
                            // null group.
                            var modifierGroup = newMod.GroupId == Guid.Empty ? null : operationService.GetProductGroupById(newMod.GroupId);
                            session.AddOrderModifierItem(newMod.Amount, modifierProduct, modifierGroup, oldOrder, frontOrderProductItem);

                        }
                    }

                    // Open price is applied only in the product item branch; the compound branch
                    // does not call it.
                    ChangedOpenPrice.TrySetOpenPrice(currentProductInFrontOrder, session, currentProduct, oldOrder);
                    break;
                }
                case IOrderCompoundItem frontOrderCompoundItem:
                {
                    // Common modifiers sit on the compound item itself and primary modifiers on
                    // its primary component; both lists go into one comparison.
                    var compoundItemCommonModifiers = frontOrderCompoundItem.CommonModifiers;
                    var compoundItemPrimaryModifiers = frontOrderCompoundItem.PrimaryComponent.Modifiers;
                    ProcessExistingModifiers(frontOrderCompoundItem, compoundItemCommonModifiers, compoundItemPrimaryModifiers, currentProduct,
                        oldOrder, logger, session, operationService);
                    break;
                }
            }
        }

        /// <summary>
        /// Обработка добавления, удаления или изменения количества модификатора
        /// </summary>
        private static void ProcessExistingModifiers(IOrderCompoundItem compoundItem, 
	        IReadOnlyList<IOrderModifierItem> compoundItemCommonModifiers, 
	        IReadOnlyList<IOrderModifierItem> compoundItemPrimaryModifiers,
	        SavedOrderProduct currentProduct,
	        IOrderStub oldOrder,
	        ILogger logger, 
	        IEditSession session,
	        IOperationService operationService)
        {
	        //изменённые и существующие модификаторы
	        foreach (var oldMod in compoundItemCommonModifiers.Concat(compoundItemPrimaryModifiers))
	        {
		        //изменённые и существующие модификаторы
		        if (currentProduct.Modifiers.Any(nm => nm.Id == oldMod.Id))
		        {
			        // Matched by Id as for product items, but against the concatenated common and
			        // primary lists.
			        var newMod = currentProduct.Modifiers.First(m => m.Id == oldMod.Id);

			        // For absolute amounts, the target is chosen by membership in the primary list
			        // rather than by the template check the helpers below use.
			        if (newMod.IsAbsoluteAmount)
			        {
				        //if the amount has changed, update it
				        if (newMod.Amount != oldMod.Amount)
				        {
						// A modifier found among the primary component's modifiers is changed
						// there; otherwise it is treated as a common modifier of the compound
						// item.
						if (compoundItemPrimaryModifiers.Any(pm => pm.Id == oldMod.Id))
							session.ChangeOrderModifierItemAmount(newMod.Amount, oldOrder,
								compoundItem.PrimaryComponent, oldMod);
						else
							session.ChangeOrderModifierItemAmount(newMod.Amount, oldOrder,
								compoundItem, oldMod);
				        }
			        }
			        else
			        {
				        //множитель модификатора тот же, что и множитель продукта
				        //if the amount has changed, update it
				        var modOldAmount = oldMod.Amount / compoundItem.Amount;
				        // Same derived old amount as for product items: modifier amount divided by
				        // item amount.
				        if (newMod.Amount != modOldAmount)
				        {
					        // Scaled amount changes and deletions go through helpers that pick the
					        // target from the template's splittable modifiers; the dish product is
					        // fetched by ProductId on every call.
					        ChangeModifierAmountInCompoundItem(
						        modifier: oldMod,
						        newAmount: newMod.Amount,
						        compoundItemWithModifiers: compoundItem,
						        currentProcessedProduct: operationService.GetProductById(currentProduct.ProductId), 
						        order: oldOrder,
						        logger: logger,
						        session: session);
				        }
			        }
		        }
		        else
		        {
			        //remove old modifier
			        RemoveModifierFromCompoundItem(
				        modifier: oldMod,
				        compoundItemWithModifiers: compoundItem,
				        currentProcessedProduct: operationService.GetProductById(currentProduct.ProductId), 
				        order: oldOrder,
				        logger: logger,
				        session: session);
		        }
	        }

	        // Saved modifiers whose Id matches neither common nor primary modifiers are new; the
	        // concatenated list is enumerated again for every saved modifier.
	        foreach (var newMod in currentProduct.Modifiers)
	        {
		        //add new modifiers
		        if (compoundItemCommonModifiers.Concat(compoundItemPrimaryModifiers).All(om => om.Id != newMod.Id))
		        {
			        AddModifierToCompoundItem(
				        modifier: newMod,
				        compoundItemWithModifiers: compoundItem,
				        currentProcessedProduct: operationService.GetProductById(currentProduct.ProductId), 
				        order: oldOrder,
				        logger: logger,
				        session: session);
		        }
	        }
        }

        /// <summary>
		/// Добавление модификатора в блюда
		/// </summary>
		private static void AddModifierToCompoundItem(SavedModifier modifier, IOrderCompoundItem compoundItemWithModifiers,
	        IProduct currentProcessedProduct, IOrderStub order, ILogger logger, IEditSession session)
        {
	        // Lookups here go through PluginContext.Operations rather than the operationService
	        // the caller received.
	        var currentProcessedModifierProduct = PluginContext.Operations.GetProductById(modifier.SimpleId);
	        logger.LogInformation("Adding modifier '{Name}' amount '{Amount}'", currentProcessedModifierProduct.Name, modifier.Amount);
	        var productGroup = modifier.GroupId == Guid.Empty ? null : PluginContext.Operations.GetProductGroupById(modifier.GroupId);

	        // Splittable modifiers of the dish template go on the primary component; all others
	        // attach to the compound item as common modifiers.
	        var (childModifiers, simpleModifiers) = GetSplittableModifiers(currentProcessedProduct);

	        if (IsSplittableModifier(currentProcessedModifierProduct, (childModifiers, simpleModifiers)))
		        session.AddOrderModifierItem(modifier.Amount, currentProcessedModifierProduct, productGroup, order,
			        compoundItemWithModifiers.PrimaryComponent);
	        else
		        session.AddOrderModifierItem(modifier.Amount, currentProcessedModifierProduct, productGroup,
			        order, compoundItemWithModifiers);
        }

        /// <summary>
        /// Удаление модификатора из блюда
        /// </summary>
        private static void RemoveModifierFromCompoundItem(IOrderModifierItem modifier, IOrderCompoundItem compoundItemWithModifiers,
	        IProduct currentProcessedProduct, IOrderStub order, ILogger logger, IEditSession session)
        {
	        // The same splittable test as for adding is used, applied here to the modifier item's
	        // own product.
	        logger.LogInformation("{ModifierProcessorName} - deleting modifier: '{ModifierId}'", nameof(ModifierProcessor), modifier.Id);
	        var frontModifierProduct = modifier.Product;

	        var (childModifiers, simpleModifiers) = GetSplittableModifiers(currentProcessedProduct);

	        if (IsSplittableModifier(frontModifierProduct, (childModifiers, simpleModifiers)))
		        session.DeleteOrderModifierItem(order, compoundItemWithModifiers.PrimaryComponent, modifier);
	        else
		        session.DeleteOrderModifierItem(order, compoundItemWithModifiers, modifier);
        }

        /// <summary>
        /// Изменение количества модификатора в блюде
        /// </summary>
        private static void ChangeModifierAmountInCompoundItem(IOrderModifierItem modifier, int newAmount, IOrderCompoundItem compoundItemWithModifiers,
	        IProduct currentProcessedProduct, IOrderStub order, ILogger logger, IEditSession session)
        {
	        // The placeholders are filled by position with the product name, the old amount and
	        // the new amount.
	        logger.LogInformation("Changed modifier {ModifierProductName} amount from {0} to {1}", modifier.Product.Name, modifier.Amount, newAmount);
	        var frontModifierProduct = modifier.Product;

	        var (childModifiers, simpleModifiers) = GetSplittableModifiers(currentProcessedProduct);

	        // Example: if the dish template lists this product as a splittable simple modifier or
	        // as an item of a splittable group, the change goes to the primary component;
	        // otherwise it goes to the compound item.
	        if (IsSplittableModifier(frontModifierProduct, (childModifiers, simpleModifiers)))
		        session.ChangeOrderModifierItemAmount(
			        amount: newAmount,
			        order: order,
			        item: compoundItemWithModifiers.PrimaryComponent,
			        modifier: modifier);
	        else
		        session.ChangeOrderModifierItemAmount(
			        amount: newAmount,
			        order: order,
			        item: compoundItemWithModifiers,
			        modifier: modifier);
        }



        /// <summary>
        /// Обработка добавления новых модификаторов к новому блюду
        /// </summary>
        public static void AddNewModifiers(
	        ILogger logger,
	        IReadOnlyList<SavedModifier> modifiers, 
	        IProduct frontProduct, 
	        IEditSession session, 
	        INewOrderCookingItemStub newProductStub,
	        IOrderStub order,
	        IOrderCompoundItemComponentStub component
	        )
        {
            // The template's splittable lists depend only on frontProduct, so they are computed
            // once for the whole batch.
            var (childModifiers, simpleModifiers) = GetSplittableModifiers(frontProduct);

            foreach (var modifier in modifiers)
            {
                var modifierProduct = PluginContext.Operations.GetProductById(modifier.SimpleId);
                var modifierGroup = modifier.GroupId == Guid.Empty ? null : PluginContext.Operations.GetProductGroupById(modifier.GroupId);
                logger.LogInformation($"Adding {nameof(ModifierProcessor)} - Modifier's product: Name '{modifierProduct.Name}', Id '{modifierProduct.Id}'. Modifier's group '{modifier.GroupId}'.");
                // Splittable modifiers go to the supplied component stub; the rest attach to the
                // new item stub.
                if (IsSplittableModifier(modifierProduct, (childModifiers, simpleModifiers)))
                {
                    session.AddOrderModifierItem(modifier.Amount, modifierProduct, modifierGroup, order, component);
                }
                else
                {
                    // Only product and compound item stubs are handled; for any other stub type a
                    // non-splittable modifier is not added.
                    switch (newProductStub)
                    {
                        case IOrderProductItemStub productItemStub:
                            session.AddOrderModifierItem(modifier.Amount, modifierProduct, modifierGroup, order, productItemStub);
                            break;
                        case IOrderCompoundItemStub compoundItemStub:
                            session.AddOrderModifierItem(modifier.Amount, modifierProduct, modifierGroup, order, compoundItemStub);
                            break;
                    } 
                }
            }
        }

        /// <summary>
        /// Matches by product Id, first against simple modifiers and then against the items of
        /// splittable group modifiers; empty lists give false.
        /// </summary>
        private static bool IsSplittableModifier(IProduct modifierProduct, (IEnumerable<IChildModifier> childModifiers, IEnumerable<ISimpleModifier> simpleModifiers) splittableModifiers)
        {
	        return splittableModifiers.simpleModifiers.Any(simpleModifier => simpleModifier.Product.Id == modifierProduct.Id) ||
	               splittableModifiers.childModifiers.Any(childModifier => childModifier.Product.Id == modifierProduct.Id);
        }

        /// <summary>
		/// Получение делимых групповых и простых модификаторов шаблона блюда.
		/// </summary>
		private static (List<IChildModifier> childModifiers, IReadOnlyList<ISimpleModifier> simpleModifiers) GetSplittableModifiers(IProduct frontProduct)
		{
			// Group modifiers are flattened into their child items and passed through Distinct; a
			// product without a template yields empty lists, so no modifier counts as splittable.
			var childModifiers = frontProduct.Template?.GetSplittableGroupModifiers(PluginContext.Operations)
				                     .SelectMany(x => x.Items)
				                     .Distinct()
				                     .ToList()
			                     ?? new List<IChildModifier>();
			var simpleModifiers = frontProduct.Template?.GetSplittableSimpleModifiers(PluginContext.Operations) ?? new List<ISimpleModifier>();
			return (childModifiers, simpleModifiers);
		}
    }
}
