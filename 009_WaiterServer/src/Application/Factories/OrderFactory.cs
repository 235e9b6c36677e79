/*
 * Converts a front API order into a shared domain Order of one of four kinds: delivery, tab, fast
 * food or plain. Create returns null for incomplete input. Otherwise it builds the guest list
 * before choosing the kind, so every builder receives guests already filled with combos, products,
 * coperto entries and services. Guests are filled in a fixed order: combos first, then the cooking
 * items no combo references, then service items. Coperto settings and preview flags are resolved
 * from Program.Services on each read. Client lookups and product grouping go through
 * PluginContext.Operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Infrastructure.Coperto;
using WaiterServer.Infrastructure.Users;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.Application.Factories
{
    public static class OrderFactory
    {
        /// <summary>
        /// Resolved anew from the service provider on every read, and GetRequiredService throws if
        /// no ICopertoRepository is registered; ConvertProducts reads it up to twice per product
        /// item.
        /// </summary>
        public static ICopertoRepository CopertoService => Program.Services.GetRequiredService<ICopertoRepository>();

        /// <summary>
        /// Resolved the same way, and read once per Create call to set IsFiscalizedBeforePayment.
        /// </summary>
        private static IPreviewFeatures PreviewFeatures => Program.Services.GetRequiredService<IPreviewFeatures>();

        /// <summary>
        /// Returns null instead of throwing when the order or its Guests, Items or Tables
        /// collection is null; Combos, AppliedDiscounts and CustomerIds are used without such a
        /// check.
        /// </summary>
        public static Order Create(IOrder order, IUserRepository userRepository)
        {
            if (order == null || order.Guests == null || order.Items == null || order.Tables == null)
            {
                return null;
            }

            // Guests are built before the kind is chosen so that all four builders share the same
            // filled list; only CreateTab reshapes it.
            List<Guest> guests = CreateGuests(order);

            Order result;

            // Branch order matters: a delivery order stays a delivery even if it has a TabName,
            // and a tab is never tested for fast food. Anything left falls back to a plain Order.
            if (order is IDeliveryOrder deliveryOrder)
            {
                result = CreateDeliveryOrder(order, userRepository, guests, deliveryOrder);
            }
            else if (order.TabName != null)
            {
                result = CreateTab(order, userRepository, guests);
            }
            else if (IsFastFoodOrder(order))
            {
                result = CreateFastFoodOrder(order, userRepository, guests);
            }
            else
            {
                result = CreateBaseOrder(order, userRepository, guests);
            }

            // Set after the branch so that every order kind gets the flag the same way, keyed by
            // the order Id.
            result.IsFiscalizedBeforePayment = PreviewFeatures.IsFiscalizedBeforePayment(order.Id);
            return result;
        }

        private static List<Guest> CreateGuests(IOrder order)
        {
            // Each guest starts with an empty item list and keeps the front guest's Id and name;
            // the three Convert steps below then append to these lists.
            List<Guest> guests = order.Guests.Select(x => new Guest(x.Id, x.Name, new List<OrderItem>())).ToList();

            // Combos go first, and ConvertProducts skips every cooking item a combo references, so
            // each such item ends up only inside its combo's skeleton.
            ConvertCombo(order, guests, PluginContext.Operations);
            ConvertProducts(order, guests, PluginContext.Operations);
            ConvertServices(order, guests, PluginContext.Operations);

            return guests;
        }

        private static void ConvertCombo(IOrder order, IReadOnlyList<Guest> guests, IOperationService operations)
        {
            foreach (var combo in order.Combos)
            {
                // Maps each combo group key to the product built from the order item assigned to
                // that group.
                var skeleton = new Dictionary<Guid, OrderProduct>();
                foreach (var group in combo.OrderRootItemsByGroups)
                {
                    // First throws InvalidOperationException if the group points at an Id with no
                    // matching cooking item in order.Items.
                    var orderCombo = order.Items.OfType<IOrderCookingItem>().First(x => x.Id == group.Value);
                    // Cooking items that are neither simple products nor compound items are left
                    // out of the skeleton without error, whereas ConvertProducts throws for them.
                    if (orderCombo is IOrderProductItem orderProduct)
                    {
                        // Dictionary.Add throws ArgumentException if the same group key appears
                        // twice in one combo.
                        skeleton.Add(group.Key, OrderProductFactory.Create(order, orderProduct, operations));
                    }
                    else if (orderCombo is IOrderCompoundItem orderCompoundItem)
                    {
                        skeleton.Add(group.Key, OrderProductFactory.Create(orderCompoundItem, operations));
                    }
                }

                // The combo is attached to its guest by GuestId; First throws if that guest is not
                // in the list.
                guests.First(x => x.Id == combo.GuestId).Items.Add(new OrderCombo(combo.Id) {
                    Name = combo.Name,
                    Amount = combo.Amount,
                    SourceActionId = combo.SourceActionId,
                    Skeleton = skeleton,
                    Price = combo.Price
                });
            }
        }

        private static void ConvertProducts(IOrder order, IReadOnlyList<Guest> guests, IOperationService operations)
        {
            // The Ids returned here are compared against each built product's Id below to set
            // IsMix.
            var mixedOrderItemsIds = GetMixedOrderItems(order, PluginContext.Operations);
            foreach (var cookingItem in order.Items.OfType<IOrderCookingItem>())
            {
                // Пропускаем позиции блюд из комбо
                var isFromCombo = order.Combos.Any(combo =>
                    combo.OrderRootItemsByGroups.Any(pair => pair.Value == cookingItem.Id));
                // For example, if a combo's groups map to items X and Y, both are skipped here and
                // appear only in the OrderCombo skeleton.
                if (isFromCombo) continue;

                // Добавляем позицию коперта в список блюд, т.к в заказе об этом нет информации,
                // это нужно будет для фильтрации которта в ответе /waiter/guest/say
                if (cookingItem is IOrderProductItem orderProductItem && 
                    CopertoService.CopertoConfiguration.Enabled &&
                    CopertoService.CopertoConfiguration.Products.Contains(orderProductItem.Product.Id)) 
                {
                    // The coperto entry is added alongside the regular product, not instead of it:
                    // the code below still converts this item and adds it to the same guest, so
                    // that guest holds both entries.
                    var orderCoperto = OrderCopertoFactory.Create(orderProductItem, operations);
                    guests.First(x => x.Id == cookingItem.Guest.Id).Items.Add(orderCoperto);
                }
                
                OrderProduct orderProduct;
                // Compound items are tested first; the overload for simple products also takes the
                // whole order, which the compound overload does not.
                if (cookingItem is IOrderCompoundItem orderCompoundItem)
                {
                    orderProduct = OrderProductFactory.Create(orderCompoundItem, operations);
                }
                else if (cookingItem is IOrderProductItem orderProductItem1)
                {
                    orderProduct = OrderProductFactory.Create(order, orderProductItem1, operations);
                }
                else
                {
                    // Any other cooking item type stops the whole conversion with an exception
                    // that carries an empty message.
                    throw new ArgumentOutOfRangeException(nameof(cookingItem), cookingItem, string.Empty);
                }

                // Добавляем свойство IsMix
                if (mixedOrderItemsIds.Contains(orderProduct.Id))
                {
                    orderProduct.IsMix = true;
                }

                // Products are appended to the guest that owns the item, after any coperto entry
                // added for the same item; First throws if that guest is missing.
                guests.First(x => x.Id == cookingItem.Guest.Id).Items.Add(orderProduct);
            }
        }

        private static void ConvertServices(IOrder order, IReadOnlyList<Guest> guests, IOperationService operations)
        {
            foreach (var service in order.Items.OfType<IOrderServiceItem>())
            {
                // Each service item becomes an OrderService on its owning guest, with its product
                // built from item.Service; First throws if that guest is missing.
                guests.First(x => x.Id == service.Guest.Id).Items.Add(
                    new OrderService(service.Id, ProductFactory.Create(service.Service, operations, false)));
            }
        }

        /// <summary>
        /// Marks every item of each product group except the last one as mixed. For example, a
        /// group [A, B, C] yields A and B, while a single-item group yields nothing because Take(0)
        /// is empty.
        /// </summary>
        private static IReadOnlyList<Guid> GetMixedOrderItems(
            IOrder order,
            IOperationService operationService
        ) {
            return operationService.GetOrderItemProductGroups(order)
                .SelectMany(x => x.Take(x.Count - 1))
                .Select(x => x.Id)
                .ToList();
        }

        /// <summary>
        /// Создать доставочный заказ
        /// </summary>
        private static Order CreateDeliveryOrder(
            IOrder order,
            IUserRepository userRepository,
            List<Guest> guests,
            IDeliveryOrder deliveryOrder)
        {
            // Delivery orders take their User from the delivery operator instead of the waiter and
            // also resolve a courier; either may be null.
            return new DeliveryOrder(deliveryOrder.ClientName, deliveryOrder.Phone)
            {
                Client = GetClientOrDefault(order),
                Discounts = GetDisconts(order),
                Id = order.Id,
                Tables = order.Tables.Select(TableFactory.Create).ToList(),
                Revision = order.Revision,
                User = GetUserOrNull(deliveryOrder.DeliveryOperator, userRepository),
                Number = order.Number,
                OpenTime = order.OpenTime,
                ActualDeliverTime = deliveryOrder.ActualDeliverTime,
                ConfirmTime = deliveryOrder.ConfirmTime,
                CookingFinishTime = deliveryOrder.CookingFinishTime,
                ExpectedDeliverTime = deliveryOrder.ExpectedDeliverTime,
                SendTime = deliveryOrder.SendTime,
                DeliveryStatus = deliveryOrder.DeliveryStatus,
                Courier = GetUserOrNull(deliveryOrder.Courier, userRepository),
                Status = order.Status,
                Guests = guests,
                OrderType = OrderTypeFactory.CreateSafe(order.OrderType),
                EstimatedGuestsCount = order.EstimatedGuestsCount,
                Comment = order.Comment
            };
        }

        /// <summary>
        /// Создать счёт
        /// </summary>
        private static Order CreateTab(
            IOrder order,
            IUserRepository userRepository,
            List<Guest> guests)
        {
            // The tab's name comes from the front order's TabName, which Create has already found
            // to be non-null on this path.
            return new Tab(order.TabName)
            {
                Client = GetClientOrDefault(order),
                Discounts = GetDisconts(order),
                Id = order.Id,
                Tables = order.Tables.Select(TableFactory.Create).ToList(),
                Revision = order.Revision,
                User = GetUserOrNull(order.Waiter, userRepository),
                Number = order.Number,
                OpenTime = order.OpenTime,
                Status = order.Status,
                // Все блюда при создании счёта
                // добавляются в первого гостя по умолчанию
                Guests = MergeIntoFirstGuest(guests),
                OrderType = OrderTypeFactory.CreateSafe(order.OrderType),
                EstimatedGuestsCount = order.EstimatedGuestsCount,
                Comment = order.Comment
            };
        }

        /// <summary>
        /// Создать фастфуд заказ
        /// </summary>
        private static Order CreateFastFoodOrder(
            IOrder order,
            IUserRepository userRepository,
            List<Guest> guests)
        {
            // Fills exactly the same fields as CreateBaseOrder; only the runtime type differs.
            return new FastFoodOrder()
            {
                Client = GetClientOrDefault(order),
                Discounts = GetDisconts(order),
                Id = order.Id,
                Tables = order.Tables.Select(TableFactory.Create).ToList(),
                Revision = order.Revision,
                User = GetUserOrNull(order.Waiter, userRepository),
                Number = order.Number,
                OpenTime = order.OpenTime,
                Status = order.Status,
                Guests = guests,
                OrderType = OrderTypeFactory.CreateSafe(order.OrderType),
                EstimatedGuestsCount = order.EstimatedGuestsCount,
                Comment = order.Comment,
            };
        }

        /// <summary>
        /// Создать обычный заказ
        /// </summary>
        private static Order CreateBaseOrder(
            IOrder order,
            IUserRepository userRepository,
            List<Guest> guests)
        {
            // Fallback for orders that are not deliveries, not tabs and not single-guest fast food
            // orders.
            return new Order()
            {
                Client = GetClientOrDefault(order),
                Discounts = GetDisconts(order),
                Id = order.Id,
                Tables = order.Tables.Select(TableFactory.Create).ToList(),
                Revision = order.Revision,
                User = GetUserOrNull(order.Waiter, userRepository),
                Number = order.Number,
                OpenTime = order.OpenTime,
                Status = order.Status,
                Guests = guests,
                OrderType = OrderTypeFactory.CreateSafe(order.OrderType),
                EstimatedGuestsCount = order.EstimatedGuestsCount,
                Comment = order.Comment
            };
        }

        /// <summary>
        /// Each applied discount becomes an OrderDiscount with a negated sum via
        /// OrderDiscountFactory.
        /// </summary>
        private static List<OrderDiscount> GetDisconts(IOrder order)
        {
            return order.AppliedDiscounts
                .Select(OrderDiscountFactory.Create)
                .ToList();
        }

        private static Client GetClientOrDefault(IOrder order)
        {
            // Only the first customer is used; with no customers, FirstOrDefault yields Guid.Empty
            // and the order gets no client.
            var clientId = order.CustomerIds.FirstOrDefault();
            return clientId != Guid.Empty
                ? ClientFactory.Create(PluginContext.Operations.GetClientById(clientId))
                : null;
        }

        /// <summary>
        /// A null front user maps to null without touching the repository; otherwise the result is
        /// whatever userRepository.Get returns for that Id.
        /// </summary>
        private static User GetUserOrNull(Brarovo.Front.Api.Data.Security.IUser waiter, IUserRepository userRepository)
        {
            if (waiter is null)
                return null;

            return userRepository
                .Get(waiter.Id);
        }

        private static List<Guest> MergeIntoFirstGuest(List<Guest> guests)
        {
            // A single guest is returned as the same list instance, unchanged.
            if (guests.Count == 1)
                return guests;

            // Requires at least one guest: with an empty list Count is 0, so this line is reached
            // and First throws InvalidOperationException.
            var firstGuest = guests.First();
            var items = guests.SelectMany(x => x.Items).ToList();

            // For example, guest A with 2 items and guest B with 1 item become one guest with A's
            // Id and name holding 3 items, A's items first.
            return new List<Guest>(1)
            {new Guest(firstGuest.Id, firstGuest.Name, items)};
        }

        private static bool IsFastFoodOrder(IOrder order)
        {
            // For example, a single guest named "NoGuest" or with an empty name makes a fast food
            // order; two guests, or one guest with any other name, do not.
            return order.Guests.Count == 1 && IsFastFoodGuest(order.Guests[0]);
        }

        private static bool IsFastFoodGuest(IOrderGuestItem guest)
        {
            return IsFrontGuestName(guest.Name) || IsWaiterGuestName(guest);
        }

        private static bool IsFrontGuestName(string guestName)
        {
            // A null name counts the same as an empty one.
            return string.IsNullOrEmpty(guestName);
        }

        private static bool IsWaiterGuestName(IOrderGuestItem guest)
        {
            // An exact, case-sensitive comparison with the literal string.
            return guest.Name == "NoGuest";
        }
    }
}
