/*
 * Declares the edits a caller can make to one order: discounts, printing, guests, items, combos,
 * modifiers, courses, cooking and serving, client links, table, waiter, order type and splitting.
 * Apart from MoveOrderItems, which names a target PluginOrder, no member takes an order, so an
 * implementation works on one order fixed outside these calls. Items are addressed three ways: by
 * Guid id, by a live IOrderCookingItem or IOrderGuestItem, or by a Front API stub type.
 */
using Brarovo.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using WaiterServer.Application.Integrations.Card5.Entities;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.Food;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Enums;
using Waiter.Shared.External;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Orders
{
    public interface IOrderEditor
    {
        /// <summary>
        /// Adds a discount to the order
        /// </summary>
        /// <param name="discountId">Id of the discount</param>
        /// <returns>Applied discounts</returns>
        IReadOnlyList<OrderDiscount> AddDiscount(Guid discountId);

        /// <summary>
        /// Adds a discount by amount of discount to the order
        /// </summary>
        /// <param name="discountId">Id of the discount</param>
        /// <param name="sum">Discount's amount</param>
        /// <returns>Applied discounts</returns>
        IReadOnlyList<OrderDiscount> AddDiscount(Guid discountId, decimal sum);
        /// <summary>
        /// Deletes the whole order, unlike DeleteOrderItems and DeleteUnpintedOrderItem, which
        /// remove items from it.
        /// </summary>
        void DeleteOrder();
        void SetOrderName(string orderName);
        void PrintGuestBill();
        void PrintFiscalCheque();
        void PrintGuestBillForGuest(Guid guestId);
        void PrintNotPrintedItems();
        /// <summary>
        /// This overload is restricted to the given item ids; the parameterless one takes no
        /// filter.
        /// </summary>
        void PrintNotPrintedItems(IReadOnlyList<Guid> items);
        void StopAllStartedServices();
        /// <summary>
        /// Takes the same IClient type as LinkClient, so at call sites the two differ only by name.
        /// </summary>
        void LinkClientOrDiscountCard(Brarovo.Front.Api.Data.Brd.IClient client);
        void UnlinkClient();
        /// <summary>
        /// Moves the listed item ids out of this order into target; MoveItemsWithinOrder instead
        /// moves items to a guest of the same order.
        /// </summary>
        void MoveOrderItems(PluginOrder target, IReadOnlyList<Guid> itemsToMove);
        void ChangeOrderType(Guid orderTypeId);
        void ChangeTable(Guid tableId);
        void ChangeWaiter(Guid waiterId);
        /// <summary>
        /// Returns an OrderSplitRequirement, while SplitOrderBetweenCashRegisters returns its
        /// outcome as a list of shared-domain Order objects.
        /// </summary>
        OrderSplitRequirement GetOrderBeforePaymentSplitRequirement();
        IReadOnlyList<Waiter.Shared.Domain.OrderAggregate.Order> SplitOrderBetweenCashRegisters();
        /// <summary>
        /// Cooking starts by course number here and by a single order item id in CookProduct.
        /// </summary>
        void CookCourse(CourseNumber course);
        void CookProduct(Guid orderItemId);
        void ServeOrderCookingItem(Guid orderItemId);
        void UnserveOrderCookingItem(Guid orderItemId);
        void MixOrderItems(IReadOnlyList<Guid> items);
        void CancelGuestBill();

        /// <summary>
        /// Splits a stub by a decimal amount; SplitOrderItemBetweenGuests instead takes an item id
        /// and per-guest splits.
        /// </summary>
        void SplitOrderItem(Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub item, decimal amount);


        void DeleteOrderItems(OrderItemsDeletion deletion);
        void DeleteUnpintedOrderItem(Guid item);
        /// <summary>
        /// Удаляет скидку с заказа
        /// </summary>
        /// <param name="discountId">Идентификатор скидки</param>
        /// <returns>Весь список примененных скидок</returns>
        IReadOnlyList<OrderDiscount> DeleteDiscount(Guid discountId);
        /// <summary>
        /// Splits a product's order item among the guests.
        /// </summary>
        void SplitOrderItemBetweenGuests(Guid orderItem, IReadOnlyList<GuestSplit> splits);

        void LinkClient(Brarovo.Front.Api.Data.Brd.IClient client);

        void AddGuest(Guid id, String name);
        void DeleteGuest(IOrderGuestItem guest);
        void RenameOrderGuest(Guid id, string name);
        void AddProductItem(Guid guestId, OrderProduct orderProduct);

        void SetOrderItemComment(Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub item, String comment);

        void DeleteOrderItemComment(Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub item);

        /// <summary>
        /// Sets amount of order item.
        /// </summary>
        /// <param name="item">OrderItem to change amount</param>
        /// <param name="amount">new amount</param>
        void SetOrderItemAmount(Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub item, decimal amount);
        /// <summary>
        /// Course and size take a live IOrderCookingItem, while comment, amount and modifiers take
        /// an IOrderCookingItemStub.
        /// </summary>
        void SetOrderItemCourse(IOrderCookingItem item, OrderItemCourse course);
        void SetOrderItemModifiers(Brarovo.Front.Api.Editors.Stubs.IOrderCookingItemStub item, IReadOnlyList<OrderModifier> modifiers);
        void SetOrderItemSize(IOrderCookingItem item, Guid sizeId);
        void AddCombo(Guid guestId, OrderCombo combo);
        /// <summary>
        /// Combo amounts are int, unlike the decimal item amounts in SetOrderItemAmount and
        /// SplitOrderItem.
        /// </summary>
        void SetOrderComboAmount(Guid comboId, int amount);
        void DeleteOrderCombo(Guid comboId);
        void AddOrderCoperto(IOrderGuestItem guest, OrderCoperto orderCoperto);
        void ChangeComment(string comment);
        void SkipScanningMarkingCodes();
        /// <summary>
        /// Marking code and open price apply to product item stubs only, not to cooking item stubs
        /// in general.
        /// </summary>
        void SetOrderItemMarkingCode(Brarovo.Front.Api.Editors.Stubs.IOrderProductItemStub item, string markingCode);
        void SetOpenPrice(Brarovo.Front.Api.Editors.Stubs.IOrderProductItemStub item, decimal value);
        /// <summary>Moves the items to the guest of the same order.</summary>
        void MoveItemsWithinOrder(IOrderGuestItem guest, IReadOnlyList<IOrderRootItem> items);
    }
}
