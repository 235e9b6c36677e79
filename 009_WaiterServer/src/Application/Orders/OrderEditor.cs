/*
 * Applies waiter actions to the order open in the shared edit session: printing bills and fiscal
 * cheques, cooking and serving items, moving items between orders and guests, and adding or
 * deleting products, combos, guests, modifiers and discounts. Most public methods read
 * `orderEditSession.FrontOrder` or `PluginOrder`, queue one or more edits on `orderEditSession`,
 * and end with `Submit`. Where several edits must land together, such as a product with its
 * comment and modifiers, the private helpers only queue them and the public caller submits once.
 * Actions that build a new order or move items across orders instead open a separate edit session
 * from `operations` and commit it with `SubmitChanges` using the session's credentials. Billing
 * and fiscal printing both run `PrepareOrderForBilling` first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.FiscalCheque;
using WaiterServer.Application.Factories;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Users;
using Waiter.Shared.Domain.Food;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Enums;
using Waiter.Shared.Network.DTO;
using Order = Waiter.Shared.Domain.OrderAggregate.Order;

namespace WaiterServer.Application.Orders
{
    public class OrderEditor : IOrderEditor
    {
        /// <summary>
        /// Service that reads catalog data, users, clients and discount cards, and opens and
        /// commits independent edit sessions.
        /// </summary>
        private readonly IOperationService operations;
        /// <summary>
        /// Session for the order being edited. Nearly every method reads its current order from
        /// here and queues its edits on it.
        /// </summary>
        private readonly IOrderEditSession orderEditSession;
        /// <summary>
        /// Used only to skip the marking-code scanning step for an order id.
        /// </summary>
        private readonly IPreviewFeatures previewFeatures;
        private readonly IFiscalChequeService fiscalChequeService;
        /// <summary>
        /// Taken from `LogHost` in the constructor rather than injected.
        /// </summary>
        private readonly ILogger<OrderEditor> _logger;
        
        public OrderEditor(IOperationService operations, IOrderEditSession orderEditSession, IPreviewFeatures previewFeatures, IFiscalChequeService fiscalChequeService)
        {
            this.operations = operations;
            this.orderEditSession = orderEditSession;
            this.previewFeatures = previewFeatures;
            this.fiscalChequeService = fiscalChequeService;
            _logger = LogHost.GetLogger<OrderEditor>();
        }

        /// <inheritdoc />
        public void PrintGuestBillForGuest(Guid guestId)
        {
            // The guest must exist in the current order; `First` throws
            // `InvalidOperationException` for an unknown id.
            var sourceOrder = orderEditSession.FrontOrder;
            var sourceGuest = sourceOrder.Guests.First(x => x.Id == guestId);

            // The new order for this guest is committed before printing starts, so the guest's
            // items have already left the source order when the bill is printed.
            var guestOrder = new PluginOrder(CreateOrderForGuest(sourceOrder, sourceGuest));

            PrintGuestBill(guestOrder);
        }

        /// <inheritdoc />
        public IOrder CreateOrderForGuest(IOrder sourceOrder, IOrderGuestItem sourceGuest)
        {
            // Uses a fresh edit session from `operations`, not `orderEditSession`, so creating the
            // new order and moving items into it are committed together by the `SubmitChanges`
            // below.
            var session = operations.CreateEditSession();
            // The new order is created on the same tables as the source order.
            var orderStub = session.CreateOrder(sourceOrder.Tables);
            
            SetOrderType(sourceOrder, session, orderStub);
            
            // A new guest with the same name is added to the stub order. Only this guest's items
            // are moved, and each is attached to the new guest.
            var guestStub = session.AddOrderGuest(sourceGuest.Name, orderStub);

            session.MoveOrderItemsToAnotherOrder(
                sourceOrder.Items.Where(x => x.Guest.Id == sourceGuest.Id),
                sourceOrder: sourceOrder,
                targetGuest: guestStub,
                targetOrder: orderStub);

            // `SubmitChanges` returns a result from which `Get(orderStub)` resolves the order that
            // was actually created for the stub.
            return operations.SubmitChanges(session, orderEditSession.Credentials).Get(orderStub);
        }
        
        /// <summary>
        /// Copies the source order type onto the new order only when one is set. Otherwise the new
        /// order keeps whatever type the session gives it by default.
        /// </summary>
        private static void SetOrderType(IOrder sourceOrder, IEditSession session, INewOrderStub orderStub)
        {
            if (sourceOrder.OrderType is not null)
            {
                session.SetOrderType(sourceOrder.OrderType, orderStub);
            }
        }

        /// <inheritdoc />
        public void PrintGuestBill() => PrintGuestBill(orderEditSession.PluginOrder);

        /// <summary>
        /// Shared by the whole-order bill and the per-guest bill. The order is prepared first, so
        /// pending items are printed and started services stopped before the bill is requested.
        /// </summary>
        private void PrintGuestBill(PluginOrder order)
        {
            PrepareOrderForBilling(order);
            orderEditSession.PrintGuestBill(order.FrontOrder).Submit();
        }
        
        /// <inheritdoc />
        public void PrintFiscalCheque() => TryPrintFiscalCheque(orderEditSession.PluginOrder);
        
        /// <summary>
        /// Both the public path and this helper always prepare the order, even when the cheque is
        /// then skipped.
        /// </summary>
        private void TryPrintFiscalCheque(PluginOrder order)
        {
            // due to a bug in the backend when skipping a step 'marking codes scanning' on braratro server mobile, we have to prepare the order, just in case
            PrepareOrderForBilling(order);
            
            // Skips printing when every payment has neither `PrintCheque` nor
            // `FiscalizeAsDiscount`. An order with no payments at all also skips, because `All` is
            // true on an empty sequence.
            if (order.FrontOrder.Payments.All(x => !x.Type.PrintCheque && !x.Type.FiscalizeAsDiscount))
            {
                _logger.LogWarning("There are not fiscal payment items in order {OrderId}. Skip fiscal cheque printing", order.Id);
                return;
            }

            // The current user is resolved from the session credentials and passed to the cheque
            // service along with the order id.
            var currentUser = operations.GetUser(orderEditSession.Credentials);
            fiscalChequeService.TryPrintFiscalChequeIfNeeded(order.Id, currentUser.Id);
        }

        /// <summary>
        /// Runs in a fixed order: kitchen printing, then stopping services, then skipping
        /// marking-code scanning. Each step acts on the order as left by the one before.
        /// </summary>
        private void PrepareOrderForBilling(PluginOrder order)
        {
            // cook all not printed dishes
            PrintNotPrintedItems(order);
            
            // Runs even when there are no started services, in which case an empty list is passed.
            StopAllStartedServices(order);
            
            // в веб версии скипают этот шаг при печати чеков, но в телефонной - нет, после последнего обновления front api
            // мы получили ошибку при печати коробочного чека в телефонном клиенте.
            // чтобы обойти, не теряя функциональности, этот шаг стоит скипать.
            previewFeatures.TrySkipScanningMarkingCodes(order.Id);
        }

        /// <inheritdoc />
        public void CancelGuestBill()
        {
            // Cancels the bill that was printed for the current order.
            orderEditSession.CancelGuestBill().Submit();
        }

        /// <inheritdoc />
        public void PrintNotPrintedItems() => PrintNotPrintedItems(orderEditSession.PluginOrder);

        /// <inheritdoc />
        private void PrintNotPrintedItems(PluginOrder order)
        {
            // Only cooking items in the `NotPrinted` status are sent. Service and other root items
            // are ignored.
            var notPrintedItems = order.FrontOrder.Items.OfType<IOrderCookingItem>()
                .Where(x => x.Status == OrderItemStatus.NotPrinted).ToList();
            
            PrintItems(order, notPrintedItems);
        }
        
        /// <inheritdoc />
        public void PrintNotPrintedItems(IReadOnlyList<Guid> itemsToPrint)
        {
            var order = orderEditSession.PluginOrder;

            var allItems = order.FrontOrder.Items;
            // Each requested id must match a cooking item in the order, otherwise an exception
            // naming the id is thrown. Matched items already printed are then silently dropped, so
            // asking for printed items prints nothing.
            var notPrintedItems = itemsToPrint.Select(x => allItems.OfType<IOrderCookingItem>().FirstOrDefault(y => y.Id == x) 
                ?? throw new Exception($"Item {x} doesn't exist in the order.")).Where(x => x.Status == OrderItemStatus.NotPrinted).ToList();

            PrintItems(order, notPrintedItems);
        }

        /// <summary>
        /// An empty list makes no call at all. Callers can pass the result of a filter without
        /// checking it first.
        /// </summary>
        private void PrintItems(PluginOrder order, IReadOnlyList<IOrderCookingItem> items)
        {
            if(items.Count > 0)
            {
                orderEditSession.PrintItems(order.FrontOrder, items).Submit();
            }
        }

        /// <inheritdoc />
        public void StopAllStartedServices()
        {
            StopAllStartedServices(orderEditSession.PluginOrder);
        }
        
        private void StopAllStartedServices(PluginOrder order)
        {
            // Only services with `IsStarted` are collected. The list is materialized before it is
            // handed to the session.
            var services = order.FrontOrder.Items.OfType<IOrderServiceItem>().Where(x => x.IsStarted).ToList();     
            orderEditSession.StopServices(services);
        }
        
        /// <inheritdoc />
        public void LinkClientOrDiscountCard(IClient client)
        {
            // A matching discount card takes priority. If the client's card number finds a card,
            // the card discount is applied and the client itself is not linked.
            if (client.CardNumber != null)
            {
                var card = operations.SearchDiscountCardByNumber(client.CardNumber);
                if (card != null)
                {
                    orderEditSession.AddDiscountByCardNumber(card).Submit();
                    return;
                }
            }

            // Reached when the client has no card number or no card is found for it.
            LinkClient(client);
        }

        /// <inheritdoc />
        public void LinkClient(IClient client)
        {
            // Goes straight through `operations` with the session's order and credentials, without
            // a `Submit` on the edit session.
            operations.AddClientToOrder(orderEditSession.FrontOrder, client, orderEditSession.Credentials);
        }

        /// <inheritdoc />
        public void UnlinkClient()
        {
            // Nothing happens when the order has no customers.
            if (!orderEditSession.FrontOrder.CustomerIds.Any()) return;

            // Only the first linked customer is removed. With several customers, the rest stay on
            // the order.
            var client = operations.GetClientById(orderEditSession.FrontOrder.CustomerIds.First());
            
            operations.RemoveOrderClient(orderEditSession.FrontOrder, client, orderEditSession.Credentials);
            // `ForceUpdate` is called on the plugin order after the removal, which goes through
            // `operations` rather than the edit session.
            orderEditSession.PluginOrder.ForceUpdate(operations);
        }

        /// <inheritdoc />
        public void DeleteOrder()
        {
            orderEditSession.DeleteOrder();
        }

        /// <inheritdoc />
        public IReadOnlyList<OrderDiscount> DeleteDiscount(Guid discountId)
        {
            // The discount list is read from `FrontOrder` after `Submit`, so it reflects the order
            // after the deletion.
            orderEditSession.DeleteDiscount(discountId).Submit();
            return orderEditSession.FrontOrder.AppliedDiscounts.Select(OrderDiscountFactory.Create).ToList();
        }

        /// <inheritdoc />
        public void MoveOrderItems(PluginOrder target, IReadOnlyList<Guid> itemsToMove)
        {
            // Items always come from the order in the current edit session. The target is a
            // separate plugin order passed in by the caller.
            var source = orderEditSession.PluginOrder;

            // A null or empty id list means every root item of the source order is moved.
            // Otherwise only items whose ids are listed are moved, and unknown ids are ignored.
            IReadOnlyList<IOrderRootItem> orderRootItemsToMove = itemsToMove is null or { Count: 0 } ? source.FrontOrder.Items : new List<IOrderRootItem>(
                GetOrderRootItemsToMove(source.FrontOrder, itemsToMove));

            // Thrown when the source has no items, or when none of the given ids matched.
            if (orderRootItemsToMove.Count == 0)
            {
                throw new InvalidOperationException("No order items to move.");
            }

            // The move is refused only when both the moved items and the target already contain a
            // started service. A started service moving into a target without one is allowed.
            if (HasStartedServices(orderRootItemsToMove) && HasStartedServices(target.FrontOrder.Items))
            {
                throw new InvalidOperationException("Cannot move items because there'll be more than one started service in single order which is prohibited.");
            }

            // A separate edit session is used so that guest creation, guest removal and item moves
            // reach both orders in one `SubmitChanges`.
            var session = operations.CreateEditSession();

            // One new guest stub is added to the target for each distinct guest of the moved
            // items. This happens even if the target already has guests.
            var createdGuests = CreateOrderGuests(target.FrontOrder, session, orderRootItemsToMove);

            // если у заказа никогда не было id - у него нет состава. (не путать с пустым заказом - у него состав есть, но он закрыт)
            var hasItems = target.FrontOrder.Items.Count > 0;
            // For a target without items, its existing guests are deleted and the estimated guest
            // count is set to the number of distinct guests being moved in. For example, items of
            // guests A, A and B give a count of 2.
            if (!hasItems)
            {
                RemoveGuestsFromTargetOrder(target.FrontOrder, session);
                
                session.ChangeEstimatedOrderGuestsCount(
                    orderRootItemsToMove.Select(x => x.Guest).Distinct().Count(), 
                    target.FrontOrder);
            }

            // The local function is used for the call above and deletes every guest that the
            // target order currently lists.
            void RemoveGuestsFromTargetOrder(IOrder p, IEditSession session)
            {
                foreach (var guest in p.Guests)
                {
                    session.DeleteOrderGuest(p, guest);
                }    
            }

            // The local function, not the static helper, serves the call above. It returns the
            // matches as a materialized list.
            List<IOrderRootItem> GetOrderRootItemsToMove(IOrder source, IReadOnlyList<Guid> u)
            {
                return source.Items.Where(x => u.Contains(x.Id)).ToList();
            }

            // Items are grouped by guest name and sent to the new stub with that name. Items from
            // A, A and B become two moves: two items to the new A and one to the new B.
            MoveOrderRootItems(source.FrontOrder, target.FrontOrder, session, orderRootItemsToMove, createdGuests);

            operations.SubmitChanges(session, orderEditSession.Credentials);

            // Both orders are refreshed after the commit, so the emptiness check below sees the
            // source's contents after the move.
            source.ForceUpdate(operations);
            target.ForceUpdate(operations);

            // When the move emptied the source order, that order is deleted through the edit
            // session.
            if (source.FrontOrder.Items.Count == 0)
            {
                DeleteOrder();
            }
        }

        /// <inheritdoc />
        public void MoveItemsWithinOrder(IOrderGuestItem guest, IReadOnlyList<IOrderRootItem> items)
        {
            // Items already belonging to the target guest are logged and skipped. All other items
            // are queued to move to that guest.
            foreach (var item in items)
            {
                if (item.Guest.Id == guest.Id)
                {
                    _logger.LogInformation("Guest {GuestId} already has item {ItemId}", guest.Id, item.Id);
                    continue;
                }

                orderEditSession.MoveOrderItemToAnotherGuest(item, guest);
            }

            // Called once after the loop, even if every item was skipped.
            orderEditSession.Submit();
        }

        /// <inheritdoc />
        public OrderSplitRequirement GetOrderBeforePaymentSplitRequirement()
        {
            // The result from `operations` is cast directly to `OrderSplitRequirement`, so the two
            // enums must keep matching underlying values.
            return (OrderSplitRequirement)operations.NeedToSplitOrderBeforePayment(orderEditSession.FrontOrder).CheckSplitRequiredResult;
        }

        /// <inheritdoc />
        public IReadOnlyList<Order> SplitOrderBetweenCashRegisters()
        {
            // Each order returned by the split is converted to a domain `Order`. If
            // `PluginOrder.Services` is null, the factory receives a null user repository.
            return operations.SplitOrderBetweenCashRegisters(orderEditSession.FrontOrder, orderEditSession.Credentials)
                .Select(x => OrderFactory.Create(x, PluginOrder.Services?.GetRequiredService<IUserRepository>()))
                .ToList();
        }

        /// <inheritdoc />
        public void CookCourse(CourseNumber course)
        {
            // `CourseNumber` is cast to `OrderItemCourse` by value, so the two enums must line up.
            orderEditSession.StartCourseCooking((OrderItemCourse)course).Submit();
        }

        /// <inheritdoc />
        public void CookProduct(Guid orderItemId)
        {
            // The id must belong to a cooking item, otherwise `First` throws. An item that already
            // has a cooking start time is left as is, so repeated calls are harmless.
            var orderItem = orderEditSession.FrontOrder.Items.OfType<IOrderCookingItem>()
                .First(item => item.Id == orderItemId);
            
            if (!orderItem.CookingStartTime.HasValue)
            {
                orderEditSession.StartProductsCooking(new[] {orderItem}).Submit();
            }
        }

        /// <inheritdoc />
        public void ServeOrderCookingItem(Guid orderItemId)
        {
            // Serving an already served item is a no-op. An unknown id throws from `First`.
            var orderItem = orderEditSession.FrontOrder.Items.OfType<IOrderCookingItem>()
                .First(item => item.Id == orderItemId);
            
            if (orderItem.Status != OrderItemStatus.Served)
            {
                orderEditSession.ServeOrderCookingItem(orderItem).Submit();
            }
        }

        /// <inheritdoc />
        public void UnserveOrderCookingItem(Guid orderItemId)
        {
            // Only served items are unserved. Any other status makes no change.
            var orderItem = orderEditSession.FrontOrder.Items.OfType<IOrderCookingItem>()
                .First(item => item.Id == orderItemId);
            
            if (orderItem.Status == OrderItemStatus.Served)
            {
                orderEditSession.UnserveOrderCookingItem(orderItem).Submit();
            }
        }

        /// <inheritdoc />
        public void MixOrderItems(IReadOnlyList<Guid> items) => orderEditSession.MixOrderItems(items).Submit();

        /// <inheritdoc />
        public void SplitOrderItemBetweenGuests(Guid orderItem, IReadOnlyList<GuestSplit> splits)
        {
            orderEditSession.SplitOrderCookingItem(orderItem, splits).Submit();
        }

        /// <inheritdoc />
        public void SplitOrderItem(IOrderCookingItemStub orderItem, decimal amount)
        {
            orderEditSession.SplitOrderCookingItem(orderItem, amount).Submit();
        }

        /// <inheritdoc />
        public void ChangeOrderType(Guid orderTypeId)
        {
            var orderType = operations.GetOrderTypeById(orderTypeId);
            orderEditSession.SetOrderType(orderType).Submit();
        }

        /// <inheritdoc />
        public void ChangeTable(Guid tableId)
        {
            var table = operations.GetTableById(tableId);
            orderEditSession.ChangeTables(new[] { table }).Submit();
        }

        /// <inheritdoc />
        public void ChangeWaiter(Guid waiterId)
        {
            var user = operations.GetUserById(waiterId);
            orderEditSession.ChangeWaiter(user).Submit();
        }

        /// <inheritdoc />
        public void SetOrderName(string orderName)
        {
            orderEditSession.SetOrderName(orderName).Submit();
        }

        /// <inheritdoc />
        public void DeleteOrderItems(OrderItemsDeletion deletion)
        {
            // Items are matched by id across all root items of the order. Ids not in the order are
            // ignored, and if none match the call throws.
            var itemsToDelete = orderEditSession.PluginOrder.FrontOrder.Items
                .Where(x => deletion.OrderItemIds.Contains(x.Id)).ToList();

            if (!itemsToDelete.Any())
            {
                throw new InvalidOperationException("No order items to delete found.");
            }

            // The two lists split on the `NotPrinted` status: unprinted items are simply removed,
            // while everything else needs a reason and a write-off type.
            var unprintedItems = itemsToDelete.Where(x => x.Status == OrderItemStatus.NotPrinted).ToList();
            var printedItems = itemsToDelete.Where(x => x.Status != OrderItemStatus.NotPrinted).ToList();

            // Both kinds of deletion are queued on the session and committed together by the final
            // `Submit`.
            if (unprintedItems.Any())
            {
                orderEditSession.DeleteUnprintedOrderItems(unprintedItems);
            }

            if (printedItems.Any())
            {
                // The check applies only when printed items are present. A deletion of unprinted
                // items alone needs neither value.
                if (!deletion.DeletionReasonId.HasValue || !deletion.WriteoffType.HasValue)
                {
                    throw new Exception("Both 'DeletionReasonId' and 'WriteoffType' must not be null when deleting printed items.");
                }
                // The user id is optional and passed as null when `deletion.User` is absent.
                orderEditSession.DeletePrintedOrderItems(printedItems, deletion.DeletionReasonId.Value, deletion.WriteoffType.Value, deletion.Comment, deletion.User?.Id);
            }

            orderEditSession.Submit();
        }

        public void DeleteUnpintedOrderItem(Guid itemId)
        {
            // An id not present in the order returns quietly instead of throwing.
            var item = orderEditSession.PluginOrder.FrontOrder.Items.FirstOrDefault(x => x.Id == itemId);
            if (item is null) return;
            DeleteOrderItem(item);
        }

        private void DeleteOrderItem(IOrderRootItem item)
        {
            // This relies on enum order: any status ordered after `NotPrinted` is treated as
            // printed and rejected with an exception.
            if (item.Status > OrderItemStatus.NotPrinted)
            {
                throw new Exception($"Item {item.Id} is printed. Printed items should be removed this way.");
            }

            DeleteUnprintedOrderItem(item);
        }

        private void DeleteUnprintedOrderItem(IOrderRootItem item)
        {
            // Removes one unprinted item and submits right away.
            orderEditSession.DeleteUnprintedOrderItem(item).Submit();
        }

        public void AddProductItem(Guid guestId, OrderProduct orderProduct)
        {
            // An item with the same id already in the order is logged and ignored. This makes
            // repeated requests with the same client-generated id idempotent.
            if (orderEditSession.FrontOrder.Items.Any(x => x.Id == orderProduct.Id))
            {
                _logger.LogInformation("Order item with Id {Id} already exists.", orderProduct.Id);
                return;
            }

            // The guest must exist in the order, otherwise `First` throws before anything is
            // queued.
            var guest = orderEditSession.FrontOrder.Guests.First(x => x.Id == guestId);
            // The tuple carries the guest id next to the guest. Only the guest part is used by the
            // add helpers.
            AddOrderItem(orderProduct, (guest.Id, guest));
            orderEditSession.Submit();
        }

        /// <summary>
        /// Queues a new product without submitting. Callers such as `AddProductItem` and `AddCombo`
        /// call `Submit` afterwards.
        /// </summary>
        private IOrderCookingItemStub AddOrderItem(OrderProduct item, (Guid Id, IOrderGuestItemStub) guest)
        {
            _logger.LogInformation("Add order item '{Name}' {Id}.", item.Product.Name, item.Id);
            // The catalog product decides the shape: one without a `Template` is added as a plain
            // product item, and one with a `Template` becomes a compound item.
            var frontProduct = operations.GetProductById(item.Product.Id);
            
            SetDefaultCourse(item);

            if (frontProduct.Template is null)
            {
                return AddProductOrderItem(item, guest);
            }

            return AddCompoundOrderItem(item, guest, frontProduct);
        }
        
        public void SetDefaultCourse(OrderProduct item)
        {
            var defaultCourse = CourseNumber.Default;
            
            if (item.Course == CourseNumber.Default)
            {
                item.Course = defaultCourse;
            }
        }

        /// <summary>
        /// The item keeps the id supplied by the caller. Open price, marking code, comment and
        /// modifiers are queued only when present, and each is attached to the returned stub.
        /// </summary>
        private IOrderCookingItemStub AddProductOrderItem(OrderProduct newProduct, (Guid Id, IOrderGuestItemStub) guest)
        {
            var orderProduct = orderEditSession.AddOrderProductItem(newProduct.Id, newProduct.Amount, newProduct.Product.Id, guest.Item2, newProduct.Size?.Id, (OrderItemCourse)newProduct.Course);
            if (newProduct.OpenPrice.HasValue)
            {
                orderEditSession.SetOpenPrice(orderProduct, newProduct.OpenPrice.Value);
            }

            if (newProduct.MarkingCode is not null)
            {
                orderEditSession.SetOrderItemMarkingCode(orderProduct, newProduct.MarkingCode);
            }
            
            // Comments that are null, empty or only whitespace are not set.
            if (!string.IsNullOrWhiteSpace(newProduct.Comment))
            {
                orderEditSession.SetOrderItemComment(orderProduct, newProduct.Comment);
            }

            if (newProduct.Modifiers.Count > 0)
            {
                foreach (var modifier in newProduct.Modifiers)
                {
                    orderEditSession.AddModifier(orderProduct, modifier);
                }
            }

            return orderProduct;
        }

        private IOrderCookingItemStub AddCompoundOrderItem(OrderProduct newProduct, (Guid Id, IOrderGuestItemStub) guest,
            IProduct frontProduct)
        {
            // The compound item carries the caller's id, while its primary component gets a new
            // random id.
            var compound = orderEditSession.AddOrderCompoundItem(newProduct.Id, newProduct.Product.Id, guest.Item2,
                newProduct.Size?.Id, (OrderItemCourse)newProduct.Course);
            var primaryComponent = orderEditSession.AddPrimaryComponent(Guid.NewGuid(), newProduct.Product.Id, compound);

            // The amount is set on the compound after creation, not passed to
            // `AddOrderCompoundItem` as the plain product path does. There is no open-price or
            // marking-code handling here.
            orderEditSession.SetOrderItemAmount(compound, newProduct.Amount);

            if (!string.IsNullOrWhiteSpace(newProduct.Comment))
            {
                orderEditSession.SetOrderItemComment(compound, newProduct.Comment);
            }

            if (newProduct.Modifiers.Count > 0)
            {
                // The splittable modifiers are fetched once for the catalog product and passed
                // with every modifier, which is added against both the compound and its primary
                // component.
                var modifiers = operations.GetSplittableModifiers(frontProduct);
                foreach (var modifier in newProduct.Modifiers)
                {
                    orderEditSession.AddModifier(compound, primaryComponent, modifiers, modifier);
                }
            }

            return compound;
        }

        /// <inheritdoc />
        public void AddChangeDeleteModifiers(IOrderCookingItemStub product, IReadOnlyList<OrderModifier> modifiers)
        {
            // Dispatches by runtime type. A stub that is neither a product item nor a compound
            // item gets no modifier changes.
            switch (product)
            {
                case IOrderProductItem orderProduct: AddChangeDeleteModifiers(orderProduct, modifiers); break;
                case IOrderCompoundItem compound: AddChangeDeleteModifiers(compound, modifiers); break;
            }
        }

        /// <summary>
        /// Reconciles the item's assigned modifiers with the wanted list by id. For example, old
        /// {A×1, B×2} and wanted {B×3, C×1} give: A deleted, B set to 3, C added.
        /// </summary>
        public void AddChangeDeleteModifiers(IOrderProductItem orderProduct, IReadOnlyList<OrderModifier> currentModifiers)
        {
            var oldModifiers = orderProduct.AssignedModifiers;

            // Changes and deletions run before additions, using the old list captured above.
            ChangeDeleteModifires(orderProduct, currentModifiers, oldModifiers);

            AddNewModifiers(orderProduct, currentModifiers, oldModifiers);
        }

        private void AddNewModifiers(IOrderProductItem orderProduct, IReadOnlyList<OrderModifier> currentModifiers, 
            IReadOnlyList<IOrderModifierItem> oldModifiers)
        {
            // A wanted modifier counts as new only when no old modifier has its id.
            var newModifiers = currentModifiers.Where(nm => oldModifiers.All(om => om.Id != nm.Id)).ToList();

            foreach (var modifier in newModifiers)
            {
                orderEditSession.AddModifier(orderProduct, modifier);
            }
        }

        private void ChangeDeleteModifires(IOrderProductItem orderProduct, IReadOnlyList<OrderModifier> currentModifiers,
            IReadOnlyList<IOrderModifierItem> oldModifiers)
        {
            // Every old modifier either has its amount set to the wanted amount or is deleted. An
            // unchanged amount is still sent as a change.
            foreach(var oldMod in oldModifiers)
            {
                var newMod = currentModifiers.FirstOrDefault(m => m.Id == oldMod.Id);
                if(newMod is null)
                {
                    orderEditSession.DeleteModifier(oldMod, orderProduct);
                }
                else
                {
                    orderEditSession.ChangeModifierAmount(oldMod, newMod.Amount, orderProduct);
                }
            }
        }

        /// <summary>
        /// Common modifiers and primary-component modifiers are pooled into one list, so a wanted
        /// id matching either kind is treated as existing and is changed, not added.
        /// </summary>
        public void AddChangeDeleteModifiers(IOrderCompoundItem compound, IReadOnlyList<OrderModifier> currentModifiers)
        {
            var commonModifiers = compound.CommonModifiers;
            var primaryComponentModifiers = compound.PrimaryComponent.Modifiers;

            var allModifiers = new List<IOrderModifierItem>();
            allModifiers.AddRange(commonModifiers.Concat(primaryComponentModifiers));

            ChangeCompoundModifiers(compound, currentModifiers, allModifiers);

            AddNewModifiers(compound, currentModifiers, allModifiers);
        }

        private void AddNewModifiers(IOrderCompoundItem compound, IReadOnlyList<OrderModifier> currentModifiers,
            IReadOnlyList<IOrderModifierItem> allModifiers)
        {
            // Only wanted ids absent from both the common and the primary-component modifiers are
            // added.
            var newModifiers = currentModifiers.Where(cm => allModifiers.All(om => om.Id != cm.Id)).ToList();

            foreach (var modifier in newModifiers)
            {
                // The splittable modifiers are fetched again for each new modifier, based on the
                // primary component's product.
                var splitableModifiers = operations.GetSplittableModifiers(compound.PrimaryComponent.Product);

                orderEditSession.AddModifier(compound, compound.PrimaryComponent, splitableModifiers, modifier);
            }
        }
        
        private void ChangeCompoundModifiers(IOrderCompoundItem compound, IReadOnlyList<OrderModifier> currentModifiers,
            IReadOnlyList<IOrderModifierItem> allModifiers)
        {
            // Every existing modifier of the compound, common or primary, is either updated to the
            // wanted amount or deleted when its id is no longer wanted.
            foreach(var modifier in allModifiers)
            {
                var newModifier = currentModifiers.FirstOrDefault(m => m.Id == modifier.Id);
                if(newModifier != null)
                {
                    orderEditSession.ChangeModifierAmount(modifier, newModifier.Amount, compound);
                }
                else
                {
                    orderEditSession.DeleteModifier(modifier, compound);
                }
            }
        }
        
        /// <summary>
        /// True when any service item in the sequence has `IsStarted`. Non-service items are
        /// ignored.
        /// </summary>
        private static bool HasStartedServices(IEnumerable<IOrderRootItem> orderItems)
        {
            return orderItems.OfType<IOrderServiceItem>().Any(x => x.IsStarted);
        }
        
        public void AddGuest(Guid id, string name)
        {
            // A guest id already in the order is logged and ignored, so repeated add requests do
            // not create duplicates.
            if (orderEditSession.FrontOrder.Guests.Any(x => x.Id == id))
            {
                _logger.LogInformation("Guest with Id {Id} already exists.", id);
                return;
            }
            orderEditSession.AddGuest(id, name);
            orderEditSession.Submit();
        }

        /// <inheritdoc />
        public void DeleteGuest(IOrderGuestItem guest)
        {
            orderEditSession.DeleteGuest(guest).Submit();
        }

        /// <inheritdoc />
        public void RenameOrderGuest(Guid id, string name) => orderEditSession.RenameOrderGuest(id, name).Submit();

        /// <inheritdoc />
        public void SetOrderItemComment(IOrderCookingItemStub item, string comment)
        {
            orderEditSession.SetOrderItemComment(item, comment).Submit();
        }

        /// <inheritdoc />
        public void DeleteOrderItemComment(IOrderCookingItemStub item)
        {
            orderEditSession.DeleteOrderItemComment(item).Submit();
        }

        /// <inheritdoc />
        public void SetOrderItemAmount(IOrderCookingItemStub item, decimal amount) =>
            orderEditSession.SetOrderItemAmount(item, amount).Submit();

        /// <inheritdoc />
        public void SetOrderItemCourse(IOrderCookingItem item, OrderItemCourse course) =>
            orderEditSession.SetOrderItemCourse(item, course).Submit();

        /// <inheritdoc />
        public void SetOrderItemModifiers(IOrderCookingItemStub item, IReadOnlyList<OrderModifier> modifiers)
        {
            // The modifier changes are queued without submitting, then this method submits them
            // all at once.
            AddChangeDeleteModifiers(item, modifiers);
            orderEditSession.Submit();
        }

        /// <inheritdoc />
        public void SetOrderItemSize(IOrderCookingItem item, Guid sizeId) =>
            orderEditSession.SetOrderItemSize(item, sizeId).Submit();

        /// <inheritdoc />
        public void SetOrderItemMarkingCode(IOrderProductItemStub item, string markingCode) =>
            orderEditSession.SetOrderItemMarkingCode(item, markingCode).Submit();

        /// <inheritdoc />
        public void ChangeComment(string comment) => orderEditSession.ChangeComment(comment).Submit();
        
        /// <inheritdoc />
        public void SkipScanningMarkingCodes() =>
            previewFeatures.TrySkipScanningMarkingCodes(orderEditSession.FrontOrder.Id);
        
        public void AddCombo(Guid guestId, OrderCombo combo)
        {
            // A combo whose id is already in the order is logged and ignored. An unknown guest id
            // then throws from `First`.
            if (orderEditSession.FrontOrder.Combos.Any(x => x.Id == combo.Id))
            {
                _logger.LogInformation("Order combo with Id {Id} already exists.", combo.Id);
                return;
            }
            var guest = orderEditSession.FrontOrder.Guests.First(x => x.Id == guestId);
            AddCombo(combo, guest);
            orderEditSession.Submit();
        }
        
        public void SetOpenPrice(IOrderProductItemStub item, decimal value) => orderEditSession.SetOpenPrice(item, value).Submit();

        /// <summary>
        /// Every skeleton entry is added as an order item for the guest, through the same product
        /// or compound logic as single items. The result is a dictionary from each skeleton key to
        /// the created stub, which becomes the combo's structure.
        /// </summary>
        private void AddCombo(OrderCombo combo, IOrderGuestItem guest)
        {
            var comboSkeleton = combo.Skeleton.ToDictionary(item => item.Key, item => AddOrderItem(item.Value, (guest.Id, guest)));

            // The combo record is queued after its items. Nothing is submitted here; the public
            // `AddCombo` submits once afterwards.
            orderEditSession.AddOrderCombo(
                combo.Id,
                combo.Name,
                combo.Amount,
                combo.Price,
                combo.SourceActionId,
                comboSkeleton,
                guest,
                null);
        }

        /// <inheritdoc />
        public void AddOrderCoperto(IOrderGuestItem guest, OrderCoperto orderCoperto)
        {
            // Same idempotency rule as products: an item with this id already in the order is
            // logged and skipped.
            if (orderEditSession.FrontOrder.Items.Any(x => x.Id == orderCoperto.Id))
            {
                _logger.LogInformation("Order coperto with id {Id} already exists.", orderCoperto.Id);
                return;
            }

            // Added as a plain product item with no size. Unlike `AddProductOrderItem`, only the
            // comment is applied, and only when it is not blank.
            var orderProduct = orderEditSession.AddOrderProductItem(orderCoperto.Id, orderCoperto.Amount,
                orderCoperto.Coperto.Id, guest, null, (OrderItemCourse)orderCoperto.Course);

            if (!string.IsNullOrWhiteSpace(orderCoperto.Comment))
            {
                orderEditSession.SetOrderItemComment(orderProduct, orderCoperto.Comment);
            }

            orderEditSession.Submit();
        }

        /// <inheritdoc />
        public void SetOrderComboAmount(Guid comboId, int amount) =>
            orderEditSession.SetOrderComboAmount(comboId, amount).Submit();

        /// <inheritdoc />
        public void DeleteOrderCombo(Guid comboId) =>
            orderEditSession.DeleteOrderCombo(comboId).Submit();

        /// <inheritdoc />
        public IReadOnlyList<OrderDiscount> AddDiscount(Guid discountId)
        {
            // The returned list is built after `Submit`, so it includes the newly applied
            // discount.
            orderEditSession.AddDiscount(discountId).Submit();
            return orderEditSession.FrontOrder.AppliedDiscounts.Select(OrderDiscountFactory.Create).ToList();
        }

        /// <inheritdoc />
        public IReadOnlyList<OrderDiscount> AddDiscount(Guid discountId, decimal sum)
        {
            // Same as above, except that a sum is given with the discount, and the list is read
            // after the commit.
            orderEditSession.AddDiscount(discountId, sum).Submit();
            return orderEditSession.FrontOrder.AppliedDiscounts.Select(OrderDiscountFactory.Create).ToList();
        }

        /// <summary>
        /// Queues deletion of every guest the target order lists on the given session. The session
        /// is not committed here.
        /// </summary>
        internal static void RemoveGuestsFromTargetOrder(IOrder target, IEditSession session)
        {
            foreach (var guest in target.Guests)
            {
                session.DeleteOrderGuest(target, guest);
            }
        }

        /// <summary>
        /// Adds one guest stub to the target for each distinct guest of the moved items. Each stub
        /// is paired with the source guest's name, which is how `MoveOrderRootItems` later finds
        /// it.
        /// </summary>
        internal static IReadOnlyList<(IOrderGuestItemStub, string)> CreateOrderGuests(IOrder target,
            IEditSession session, IEnumerable<IOrderRootItem> orderRootItemsToMove)
        {
            var createdGuests = new List<(IOrderGuestItemStub, string)>();
            foreach (var guest in orderRootItemsToMove.Select(x => x.Guest).Distinct())
            {
                var newGuest = session.AddOrderGuest(guest.Name, target);
                createdGuests.Add((newGuest, guest.Name));
            }

            return createdGuests;
        }
        
        internal static void MoveOrderRootItems(IOrder source, IOrder target, IEditSession session, IEnumerable<IOrderRootItem> orderRootItemsToMove,
            IReadOnlyList<(IOrderGuestItemStub, string)> createdGuests)
        {
            // Items are grouped by guest name, not guest id. Each group is matched to the first
            // created stub carrying that name.
            var group = orderRootItemsToMove.GroupBy(x => x.Guest.Name);

            foreach (var orderItems in group)
            {
                // `First` throws if a group's name has no created stub. That cannot happen when
                // `createdGuests` came from `CreateOrderGuests` over the same items.
                var targetGuestStub = createdGuests.First(x => x.Item2 == orderItems.Key).Item1;
                session.MoveOrderItemsToAnotherOrder(orderItems.ToList(), source, targetGuestStub, target);
            }
        }

        /// <summary>
        /// Returns a lazy filter over the source items, which is evaluated each time it is
        /// enumerated. Ids with no matching item are ignored.
        /// </summary>
        internal static IEnumerable<IOrderRootItem> GetOrderRootItemsToMove(IOrder source, IReadOnlyList<Guid> itemsToMove)
        {
            return source.Items.Where(x => itemsToMove.Contains(x.Id));
        }
    }
}
