/*
 * Builds new waiter orders of four kinds: fast-food orders, banquet orders from a reserve,
 * activated reserve orders, and additional orders that share a table with an existing order. It
 * shapes the guest list and passes creation to IOrderCreatorService. When a default dish is
 * configured, it is placed on the first guest of fast-food and reserve orders. Banquet and
 * additional orders are created first and then adjusted by a client link, a waiter change, a
 * reserve binding or an additional mark, and ForceUpdate is called on the PluginOrder only after
 * that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.OrderAggregate;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;
using Waiter.Shared.Network.DTO.OrderCreation;
using Waiter.Shared.Resources;
using WaiterServer.Infrastructure;
using WaiterServer.Application.Factories;

namespace WaiterServer.Application.Orders.OrderCreators
{
	[Transient(typeof(IOrderCreator))]
	public class OrderCreator : IOrderCreator
	{
		/// <summary>
		/// Upper bound on how many guests an additional order copies from its parent order.
		/// </summary>
		private const int MaxCountGeustsCopy = 10;

		private IOrderCreatorService _orderCreatorService;
		private IDefaultDish _defaultDish;
		private IOrderEditorFactory _orderEditorFactory;

		public OrderCreator(IOrderCreatorService orderCreatorService, IDefaultDish defaultDish, IOrderEditorFactory orderEditorFactory)
		{
			_orderCreatorService = orderCreatorService;
			_defaultDish = defaultDish;
			_orderEditorFactory = orderEditorFactory;
		}

		/// <summary>
		/// Taken from the creator service, so this class and the service act through one operation
		/// service.
		/// </summary>
		private IOperationService Operations => _orderCreatorService.Operations;

		public PluginOrder CreateFastFoodOrder(Guid? orderTypeId, string orderName, ICredentials credentials)
		{
			// A fast-food order gets one placeholder guest with a fresh id, which carries the
			// default dish if one exists.
			var guests = new List<Guest>(1)
			{
				new Guest(Guid.NewGuid(), "NoGuest",  new List<OrderItem>())
			};

			AddDefaultOrderItem(guests.First());

			return _orderCreatorService.CreateFastFoodOrder(orderTypeId, orderName, credentials, guests);
		}

		private void AddDefaultOrderItem(Guest guest)
		{
			// With no default dish configured, the guest keeps an empty item list and the order is
			// created without items.
			var defaultProduct = _defaultDish.DefaultDishProduct;
			if (defaultProduct != null)
			{
				guest.Items.Add(new OrderProduct(Guid.NewGuid(),
					ProductFactory.Create(defaultProduct, Operations, true)));
			}
		}

		public PluginOrder CreateBanquetOrder(Guid? orderType, IReserve reserve, ICredentials credentials)
		{
			// Guest names are numbered from 1. For example, GuestsCount 3 gives the translated
			// guest word with 1, 2 and 3. A count of 0 gives no guests, and a negative count makes
			// Enumerable.Range throw.
			var guests = Enumerable
				.Range(1, reserve.GuestsCount)
				.Select(x => new GuestDto($"{Translate.guest} {x}", new List<Guid>()))
				.ToList();

			var new_order = new OrderDto(reserve.Tables.Select(x => x.Id).ToList(), guests, orderType, reserve.GuestsCount);

			// Creation, editing and reserve binding run with AuthenticateGod credentials. The
			// caller's credentials only identify the user who becomes the waiter.
			var order = CreateOrder(new_order, Operations.AuthenticateGod());
			var editor = _orderEditorFactory.Create(order, Operations.AuthenticateGod());
			editor.LinkClient(reserve.Client);
			var user = Operations.GetUser(credentials);
			editor.ChangeWaiter(user.Id);
			Operations.BindReserveToOrder(reserve, order.FrontOrder, Operations.AuthenticateGod());
			// Runs after the client, waiter and reserve changes have been applied.
			order.ForceUpdate(Operations);
			return order;
		}

		public PluginOrder CreateOrderFromReserve(IReadOnlyList<GuestDto> guests, Guid? orderTypeId, IReserve reserve, ICredentials credentials)
		{
			var defaultProduct = _defaultDish.DefaultDishProduct;
			if (defaultProduct != null)
			{
				// Expects at least one guest, because guests[0] is indexed directly. The default
				// dish is added by product id to the caller's own list.
				guests[0].Products.Add(defaultProduct.Id);
			}

			return _orderCreatorService.CreateOrderFromReserve(guests, reserve, orderTypeId, credentials);
		}

		public PluginOrder CreateAdditionalOrder(Guid parentOrderTableId, ICredentials credentials)
		{
			// When several non-deleted orders use the table, the one with the latest OpenTime
			// becomes the parent. If none uses it, null is returned and nothing is created.
			var parentOrder = Operations
				.GetOrders(addSections: false, fetchDeleted: false)
				.OrderByDescending(x => x.OpenTime)
				.FirstOrDefault(x => x.Tables.Any(t => t.Id == parentOrderTableId));

			if (parentOrder == null)
				return null;

			return CreateAdditionalOrder(parentOrder, parentOrderTableId, credentials);
		}

		private PluginOrder CreateAdditionalOrder(IOrder parentOrder, Guid tableId, ICredentials credentials)
		{
			var table = Operations.GetTableById(tableId);
			var actualGuests = GenerateActualGuests(parentOrder);
			// The new order covers only the given table. It copies the parent's order type, which
			// may be null, and the parent's estimated guest count.
			var order = CreateOrder(new OrderDto(new[] { table.Id }, actualGuests, parentOrder.OrderType?.Id, parentOrder.EstimatedGuestsCount), credentials);
			// вызываем перед обновлением заказа чтобы интерфейс узнал, что это зассимляющий заказ
			Operations.MarkOrderAsAdditional(order.FrontOrder, parentOrder, credentials);
			order.ForceUpdate(Operations);

			return order;
		}

		private List<GuestDto> GenerateActualGuests(IOrder order)
		{
			// For example, a parent with 14 guests gives 10 copied guests, and a parent with 3
			// gives 3. Only names are copied, and each copied guest starts with no products.
			var maxCountGeustsCopy = Math.Min(order.Guests.Count, MaxCountGeustsCopy);

			return order.Guests
				.Take(maxCountGeustsCopy)
				.Select(g => new GuestDto(g.Name, new List<Guid>()))
				.ToList();
		}

		public PluginOrder CreateOrder(OrderDto order, ICredentials credentials)
		{
			return _orderCreatorService.CreateOrder(order, credentials);
		}
	}
}
