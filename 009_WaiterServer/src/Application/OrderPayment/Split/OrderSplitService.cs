/*
 * Splits an order into child orders, either one per guest or one receiving a chosen set of items.
 * Each split creates a new order through the order creator, passes the item ids and the new order
 * to an editor built from the factory for the source order, and records the source order as
 * parent. The public methods then read the source order's existing child ids and store them again
 * with the new ids appended, so earlier splits stay linked.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using WaiterServer.Application.Configuration.Configuration;
using WaiterServer.Application.FrontEvents;
using WaiterServer.Application.Helpers.AdMock;
using WaiterServer.Application.Helpers.PrepayAdapter;
using WaiterServer.Application.Helpers.Prepayment;
using WaiterServer.Application.Menu;
using WaiterServer.Application.Models;
using WaiterServer.Application.OnlineOrders.Notifications;
using WaiterServer.Application.Orders;
using WaiterServer.Application.Orders.Mapping;
using WaiterServer.Application.Orders.Mapping.Contracts;
using WaiterServer.Application.Orders.OrderCreators;
using WaiterServer.Application.OrderPayment.Extensions;
using WaiterServer.Application.OrderPayment.FastFood;
using WaiterServer.Application.OrderPayment.Hall;
using WaiterServer.Application.Promos.Applier;
using WaiterServer.Application.Promos.Sources;
using WaiterServer.Application.Security;
using WaiterServer.Application.Services.Orders.BonusCertificates;
using WaiterServer.Application.Services.Orders.Cooking;
using WaiterServer.Application.Tables;
using WaiterServer.Application.WebSockets;
using WaiterServer.Domain.Models;
using Waiter.Shared.Contract.DTO.Order;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.Promos;
using Waiter.Shared.Network.ActiveUpdates.OrderAddedEvents;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Network.DTO.Mapping;
using Waiter.Shared.Network.DTO.OrderCreation;
using Waiter.Shared.Network.DTO.OrderPrepayment;
using Waiter.Shared.Network.RequestCommands.Contract;
using Waiter.Shared.Network.RequestCommands.Contract.v000000006;
using Waiter.Shared.Network.RequestCommands.Contract.v000000008;
using Waiter.Shared.Network.RequestCommands.Session;
using Waiter.Shared.Resources;

namespace WaiterServer.Application.OrderPayment.Split
{
    /// <summary>
    /// Сервис для разделения заказа.
    /// </summary>
    [Transient(typeof(IOrderSplitService))]
    public class OrderSplitService : IOrderSplitService
    {
        /// <summary>
        /// Reads and writes the parent and child links between orders.
        /// </summary>
        private readonly IOperationService operationService;
        /// <summary>
        /// Creates the empty hall or fast-food order that receives the moved items.
        /// </summary>
        private readonly IOrderCreatorService orderCreatorService;
        /// <summary>
        /// Builds a per-call editor bound to the source order and credentials; it performs the item
        /// move.
        /// </summary>
        private readonly IOrderEditorFactory orderEditorFactory;

        public OrderSplitService(

            IOperationService operationService,
            IOrderCreatorService orderCreatorService,

            IOrderEditorFactory orderEditorFactory)
        {
            this.operationService = operationService;
            this.orderCreatorService = orderCreatorService;

            this.orderEditorFactory = orderEditorFactory;
        }

        /// <summary>
        /// Разделить заказ по гостям.
        /// </summary>
        /// <param name="pluginOrder">Заказ.</param>
        /// <param name="credentials">Данные авторизации пользователя.</param>
        public void SplitByGuests(
            PluginOrder pluginOrder,
            ICredentials credentials)
        {
            // ToList forces the lazy iterator, so every guest order is created, filled and linked
            // before the child list is read and rewritten.
            var createdOrders = SplitOrderByGuests(pluginOrder, credentials)
                .Select(x => x.Id).ToList();

            // Children from earlier splits are kept; the new ids follow them in the stored array.
            var oldChildOrders = operationService.GetChildOrders(pluginOrder.FrontOrder);
            operationService.SetChildOrders(pluginOrder, oldChildOrders.Concat(createdOrders).ToArray());
        }

        /// <summary>
        /// Разделить приложения заказа по гостям заказа.
        /// </summary>
        /// <param name="parentOrder">Заказ-источник.</param>
        /// <param name="credentials">Данные авторизации пользователя.</param>
        private IEnumerable<PluginOrder> SplitOrderByGuests(PluginOrder parentOrder, ICredentials credentials)
        {
            // Only guests with at least one item count, and the first of them stays on the source
            // order. Example: guests A (2 items), B (none), C (1), D (3) give A, C, D after the
            // filter; Skip(1) leaves C and D, so two orders are created.
            foreach (var guest in  parentOrder.Order.Guests.Where(x => x.Items.Any()).Skip(1))
            {
                // The new order uses the first table of the source order; First throws if the
                // order has no tables. It gets one guest carrying the source guest's name and an
                // empty id list, plus the source order type and estimated guest count.
                var newOrder = orderCreatorService.CreateOrder(
                    new OrderDto(new []{parentOrder.Order.Tables.First().Id},
                        new[] {new GuestDto(guest.Name, new List<Guid>())},
                        parentOrder.Order.OrderType?.Id, parentOrder.Order.EstimatedGuestsCount), credentials);
                // A fresh editor is created for each guest, and it moves exactly that guest's item
                // ids into the new order.
                orderEditorFactory.Create(parentOrder, credentials)
                    .MoveOrderItems(newOrder, guest.Items.Select(x => x.Id).ToList());
                // The parent link is set on the child here, while the parent's child list is
                // updated by the caller.
                operationService.SetParentOrder(newOrder, parentOrder.Id);

                // Yielding one order at a time means nothing happens until the caller enumerates.
                yield return newOrder;
            }
        }

        /// <summary>
        /// Перенести выбранные позиции заказа в новый дочерний заказ.
        /// </summary>
        /// <param name="pluginOrder">Заказ-источник.</param>
        /// <param name="itemsToMove">Список идентификаторов блюд, которые должны перенестись.</param>
        /// <param name="credentials">Данные авторизации пользователя.</param>
        public void SplitByItems(
            PluginOrder pluginOrder,
            IReadOnlyList<Guid> itemsToMove,
            ICredentials credentials)
        {
            // Exactly one new order is created per call, whatever the number of item ids.
            var createdOrder = SplitOrderByItems(pluginOrder, itemsToMove, credentials);
            var oldChildOrders = operationService.GetChildOrders(pluginOrder.FrontOrder).ToList();

            // Append keeps the existing child ids and adds the new one last.
            operationService.SetChildOrders(pluginOrder, oldChildOrders.Append(createdOrder.Id).ToArray());
        }

        /// <summary>
        /// Перенести позиции в другой новый заказ.
        /// </summary>
        /// <param name="pluginOrder">Заказ, из которого переносятся позиции.</param>
        /// <param name="itemsToMove">Список блюд, которые должны перенестись.</param>
        /// <param name="credentials">Данные авторизации пользователя.</param>
        private PluginOrder SplitOrderByItems(
            PluginOrder pluginOrder,
            IReadOnlyList<Guid> itemsToMove,
            ICredentials credentials)
        {
            // Fast-food orders get a fast-food child that reuses the source order's first guest.
            // Other orders get a hall order on the first table with a single guest named from the
            // translated guest label plus " 1".
            var newOrder = pluginOrder.Order is FastFoodOrder
                ? orderCreatorService.CreateFastFoodOrder(
                    pluginOrder.Order.OrderType?.Id,
                    null,
                    credentials,
                    new[] {pluginOrder.Order.Guests.First()})
                : orderCreatorService.CreateOrder(
                    new OrderDto(new[] {pluginOrder.Order.Tables.First().Id},
                        new[] {new GuestDto(Translate.guest + " 1", new List<Guid>())},
                        pluginOrder.Order.OrderType?.Id, pluginOrder.Order.EstimatedGuestsCount),
                    credentials);
            // Items are moved only after the target order exists, and only the ids in itemsToMove
            // are passed.
            orderEditorFactory.Create(pluginOrder, credentials).MoveOrderItems(newOrder, itemsToMove);
            // Linking the child to its parent happens after the move, and the caller then adds the
            // child to the parent's list.
            operationService.SetParentOrder(newOrder, pluginOrder.Id);

            return newOrder;
        }
    }
}
