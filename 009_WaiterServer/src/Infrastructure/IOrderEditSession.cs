/*
 * A session that gathers edits to one front order until Submit applies them and returns the
 * submitted entities. Most edit methods return the session so calls can be chained; the Add item
 * methods instead return new-item stubs that later calls, such as AddPrimaryComponent or
 * AddOrderModifierItem, take as their parent. A few members return the concrete OrderEditSession,
 * and modifier, service and order deletion calls return void, which ends a chain.
 */
using System;
using System.Collections.Generic;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.Integrations.Card5;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.Food;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;

namespace WaiterServer.Infrastructure
{
    public interface IOrderEditSession
    {
        PluginOrder PluginOrder { get; }
        IOrder FrontOrder { get; }
        ICredentials Credentials { get; }
        /// <summary>Applies the collected edits and refreshes PluginOrder.</summary>
        ISubmittedEntities Submit();
        /// <summary>
        /// Printing takes the IOrder as an argument even though FrontOrder is also exposed.
        /// </summary>
        IOrderEditSession PrintItems(IOrder order, IReadOnlyList<IOrderCookingItem> items);
        IOrderEditSession PrintGuestBill(IOrder order);
        /// <summary>
        /// Unprinted items are removed with no further data, while printed ones require a deletion
        /// reason id, a writeoff type, a comment and an optional user to write off on.
        /// </summary>
        IOrderEditSession DeleteUnprintedOrderItems(IReadOnlyList<IOrderRootItem> notPrintedOrderItems);
        IOrderEditSession DeleteUnprintedOrderItem(IOrderRootItem unprintedItem);
        IOrderEditSession DeletePrintedOrderItems(IReadOnlyList<IOrderRootItem> printedOrderItems, Guid deletionReasonId, WriteoffType writeoffType, string comment, Guid? userToWriteoffOn);
        IOrderEditSession ChangeWaiter(IUser waiter);
        IOrderEditSession ChangeTables(IReadOnlyList<ITable> tables);
        IOrderEditSession SetOpenPrice(IOrderProductItemStub item, decimal value);
        IOrderEditSession SetOrderItemMarkingCode(IOrderProductItemStub item, string markingCode);
        /// <summary>
        /// Returns void, so a chain of session calls cannot continue past it.
        /// </summary>
        void AddModifier(IOrderProductItemStub productItem, OrderModifier modifier);

        IOrderEditSession AddCardBonusPaymentItem(PaymentItem paymentItem);
        IOrderEditSession AddCardDepositPaymentItem(PaymentItem paymentItem);
        /// <summary>
        /// Card payments also take the cached wallets; bonus, deposit and plain payment items take
        /// only the PaymentItem.
        /// </summary>
        IOrderEditSession AddCardPaymentItem(PaymentItem paymentItem, IReadOnlyList<CachedWallet> wallets);
        IOrderEditSession AddPaymentItem(PaymentItem paymentItem);
        IOrderEditSession AddPaymentItems(IReadOnlyList<PaymentItem> paymentItems);
        IOrderEditSession AddDiscount(Guid discountId, decimal sum);
        IOrderEditSession AddDiscount(Guid discountId);
        /// <summary>
        /// Takes no argument, unlike DeleteDiscount, which removes one discount by id.
        /// </summary>
        IOrderEditSession DeletePaymentItems();
        IOrderEditSession DeleteDiscount(Guid discountId);
        IOrderEditSession MixOrderItems(IReadOnlyList<Guid> items);
        /// <summary>
        /// External data is stored per string key with a value of any type; DeleteOrderExternalData
        /// removes it by the same key.
        /// </summary>
        IOrderEditSession SaveOrderExternalData<T>(String key, T value);
        IOrderEditSession DeleteOrderExternalData(string key);
        /// <summary>
        /// One overload splits a stub by a decimal amount; the other splits an item id across guest
        /// splits.
        /// </summary>
        IOrderEditSession SplitOrderCookingItem(IOrderCookingItemStub item, decimal amount);
        IOrderEditSession SplitOrderCookingItem(Guid orderItemId, IReadOnlyList<GuestSplit> splits);
        IOrderEditSession ServeOrderCookingItem(IOrderCookingItem orderCookingItem);
        IOrderEditSession UnserveOrderCookingItem(IOrderCookingItem orderCookingItem);
        IOrderEditSession SetOrderName(String orderName);
        /// <summary>
        /// Returns the new guest's stub instead of the session, so chaining stops here.
        /// </summary>
        INewOrderGuestItemStub AddGuest(Guid id, String name);
        IOrderEditSession DeleteGuest(IOrderGuestItem guest);
        IOrderEditSession RenameOrderGuest(Guid id, string name);
        IOrderEditSession SetOrderType(IOrderType orderType);
        IOrderEditSession SetEstimatedGuestsCount(int guestsCount);
        IOrderEditSession AddDiscountByCardNumber(IDiscountCard discountCard);
        IOrderEditSession StartProductsCooking(IReadOnlyList<IOrderCookingItem> items);
        IOrderEditSession StartCourseCooking(OrderItemCourse course);
        IOrderEditSession CancelGuestBill();
        void DeleteOrder();

        IOrderEditSession SetOrderItemComment(IOrderCookingItemStub item, String comment);
        IOrderEditSession DeleteOrderItemComment(IOrderCookingItemStub item);

        /// <summary>
        /// Sets amount of order item.
        /// </summary>
        /// <param name="item">OrderItem to change amount</param>
        /// <param name="amount">new amount</param>
        IOrderEditSession SetOrderItemAmount(IOrderCookingItemStub item, decimal amount);
        /// <summary>
        /// Combo amounts are int, while product item and split amounts are decimal.
        /// </summary>
        IOrderEditSession SetOrderComboAmount(Guid comboId, int amount);
        IOrderEditSession SetOrderItemCourse(IOrderCookingItem item, OrderItemCourse course);
        IOrderEditSession SetOrderItemSize(IOrderCookingItem item, Guid sizeId);
        IOrderEditSession DeleteOrderCombo(Guid comboId);
        /// <summary>
        /// Compound items are built in steps: this stub becomes the parent for AddPrimaryComponent
        /// and for one AddOrderModifierItem overload.
        /// </summary>
        INewOrderCompoundItemStub AddOrderCompoundItem(Guid id, Guid productId, IOrderGuestItemStub guest, Guid? sizeId, OrderItemCourse course);
        INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid id, Guid productId, IOrderCompoundItemStub compoundItem);
        INewOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, Guid productId, IOrderGuestItemStub guest, Guid? sizeId, OrderItemCourse course);
        /// <summary>
        /// Modifier items attach either to a component stub or to a compound stub; a null groupId
        /// passes no group.
        /// </summary>
        INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, Guid productId, Guid? groupId, IOrderCompoundItemComponentStub item);
        INewOrderModifierItemStub AddOrderModifierItem(Guid id, int amount, Guid productId, Guid? groupId, IOrderCompoundItemStub item);
        /// <summary>
        /// These modifier edits take live items rather than stubs and return the concrete
        /// OrderEditSession rather than the interface.
        /// </summary>
        OrderEditSession ChangeOrderModifierItemAmount(int amount, IOrderCompoundItem compound, IOrderModifierItem modifier);

        OrderEditSession DeleteOrderModifierItem(IOrderCompoundItem compound, IOrderModifierItem modifier);

        OrderEditSession DeleteOrderModifierItem(IOrderCompoundItemComponent component, IOrderModifierItem modifier);
        OrderEditSession ChangeOrderModifierItemAmount(int amount, IOrderCompoundItemComponent component, IOrderModifierItem modifier);
        OrderEditSession MoveOrderItemToAnotherGuest(IOrderRootItemStub item, IOrderGuestItemStub destinationGuest);
        /// <summary>
        /// Combo items are keyed by Guid; sizeId defaults to null when omitted.
        /// </summary>
        INewOrderComboStub AddOrderCombo(Guid id, string name, int amount, decimal price, Guid sourceActionId, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items, IOrderGuestItemStub guest, Guid? sizeId = null);
        INewOrderComboStub UpdateOrderComboItems(Guid id, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items);
        IOrderEditSession ChangeComboAmount(int amount, IOrderComboStub combo);
        /// <summary>
        /// Changes guest count on a reserve, not on the order, unlike SetEstimatedGuestsCount.
        /// </summary>
        IOrderEditSession SetReserveGuestsCount(int guestsCount, IReserve reserve);
        void DeleteModifier(IOrderModifierItem modifier, IOrderCookingItem orderItem);
        void ChangeModifierAmount(IOrderModifierItem modifier, int newAmount, IOrderCookingItem orderItem);
        /// <summary>
        /// Takes the child and simple modifiers as one tuple alongside the modifier to add.
        /// </summary>
        void AddModifier(IOrderCompoundItemStub orderItem, IOrderCompoundItemComponentStub component, (IReadOnlyList<IChildModifier> childModifiers, IReadOnlyList<ISimpleModifier> simpleModifiers) splittableModifiers, OrderModifier modifier);
        void StopServices(IReadOnlyList<IOrderServiceItem> services);
        IOrderEditSession ChangeComment(string comment);
    }
}
