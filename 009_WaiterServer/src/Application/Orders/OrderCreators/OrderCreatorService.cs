/*
 * Turns guest lists into real orders by filling a new order stub inside an edit session. Guests
 * and their products, order type, origin name, and for reserves the estimated guest count and
 * waiter, are added before the session is submitted. GetPluginOrder submits the session, wraps the
 * resulting order, and clears the cached session even when submission throws. The next creation
 * therefore starts a fresh session. Each created order is then added to the order repository, and
 * fast-food orders are named as tabs after submission when the terminal group is in tab mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Network.DTO.OrderCreation;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;
using Microsoft.Extensions.Options;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Orders;
using Brarovo.Front.Api.Extensions;
using Waiter.Shared.Resources;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;

namespace WaiterServer.Application.Orders.OrderCreators
{
	[Transient(typeof(IOrderCreatorService))]
	public partial class OrderCreatorService : IOrderCreatorService
	{
		private IFastFoodTable _fastFoodTableService;
		private IOptionsMonitor<WaiterServerConfig> _options;
		private IOrderRepository _orderRepository;
		/// <summary>
		/// Origin name written to orders when AddOrderOrigin is enabled in the configuration.
		/// </summary>
		private const string _waiterOrigin = "Waiter";

		public OrderCreatorService(IOperationService operations, IFastFoodTable fastFoodTableService, IOptionsMonitor<WaiterServerConfig> options, IOrderRepository orderRepository)
		{
			_fastFoodTableService = fastFoodTableService;
			_options = options;
			_orderRepository = orderRepository;
			Operations = operations;
		}

		private bool IsTabMode => Operations.GetHostTerminalsGroup().IsTabMode;

		/// <summary>
		/// Created lazily on first use and shared by every step that builds one stub, until
		/// GetPluginOrder resets it.
		/// </summary>
		private IEditSession EditSession => _editSession ?? (_editSession = Operations.CreateEditSession());

		public IOperationService Operations { get; }

		public PluginOrder CreateFastFoodOrder(Guid? orderTypeId, string orderName, ICredentials credentials, IReadOnlyList<Guest> guests)
		{
			// The fast-food stub is bound to the table returned by the fast-food table service.
			var orderStub = EditSession.CreateOrder(_fastFoodTableService.Get());

			AddGuests(orderStub, guests);
			SetOrderType(orderStub, orderTypeId);
			SetOrderSource(orderStub);

			var pluginOrder = GetPluginOrder(orderStub, credentials);
			// Naming needs the submitted order's number, so it must follow GetPluginOrder.
			SetOrderName(pluginOrder, orderName, credentials);
			_orderRepository.Add(pluginOrder.FrontOrder);

			return pluginOrder;
		}

		public PluginOrder CreateOrderFromReserve(IReadOnlyList<GuestDto> guests, IReserve reserve, Guid? orderTypeId, ICredentials credentials)
		{
			var orderStub = EditSession.ActivateReserve(reserve);

			AddGuests(orderStub, guests);
			SetEstimatedGuestsCount(orderStub, reserve.GuestsCount);
			SetOrderType(orderStub, orderTypeId);
			SetOrderSource(orderStub);
			SetOrderWaiter(orderStub, credentials);
			// Submission uses AuthenticateGod credentials. The caller's credentials were used only
			// to pick the waiter.
			var pluginOrder = GetPluginOrder(orderStub, Operations.AuthenticateGod());
			_orderRepository.Add(pluginOrder.FrontOrder);

			return pluginOrder;
		}

		private void SetOrderSource(INewOrderStub orderStub)
		{
			// CurrentValue is read on each call, so configuration changes apply to later orders.
			if (_options.CurrentValue.AddOrderOrigin)
			{
				EditSession.ChangeOrderOriginName(_waiterOrigin, orderStub);
			}
		}

		private void SetOrderWaiter(INewOrderStub orderStub, ICredentials credentials)
		{
			var user = Operations.GetUser(credentials);
			EditSession.ChangeOrderWaiter(orderStub, user);
		}

		public void AddGuests(INewOrderStub orderStub, IReadOnlyList<Guest> guests)
		{
			var list = new List<GuestDto>();
			// Only OrderProduct items become product ids, and other item kinds are dropped.
			list.AddRange(guests.Select(x => new GuestDto(x.Name, x.Items.OfType<OrderProduct>().Select(p => p.Product.Id).ToList())));
			AddGuests(orderStub, new ReadOnlyCollection<GuestDto>(list));
		}

		public void AddGuests(INewOrderStub orderStub, IReadOnlyList<GuestDto> guests)
		{
			foreach (var (guestName, productsId) in guests)
			{
				var guestItem = EditSession.AddOrderGuest(guestName, orderStub);

				foreach (var productId in productsId)
				{
					var product = Operations.GetProductById(productId);
					// Each id adds a separate item of quantity 1, so a repeated id yields repeated
					// items.
					EditSession.AddOrderProductItem(1M, product, orderStub, guestItem);
				}
			}
		}

		public void SetEstimatedGuestsCount(INewOrderStub orderStub, int estimatedGuestsCount)
		{
			// Zero or negative counts are skipped and leave the stub's estimated count as it was.
			if (estimatedGuestsCount > 0)
				EditSession.ChangeEstimatedOrderGuestsCount(estimatedGuestsCount, orderStub);
		}

		public void SetOrderType(INewOrderStub orderStub, Guid? orderTypeId)
		{
			// A null id leaves the stub's order type unchanged.
			if (orderTypeId != null)
				EditSession.SetOrderType(Operations.TryGetOrderTypeById((Guid)orderTypeId), orderStub);
		}

		public void SetOrderName(PluginOrder order, string orderName, ICredentials credentials)
		{
			if (IsTabMode)
			{
				// Only null is replaced, so an empty name is kept. With no name, order number 57
				// gives the translated order word followed by 57.
				orderName = orderName == null
					? $"{Translate.Order} {order.FrontOrder.Number}"
					: orderName;

				Operations.MarkOrderAsTab(orderName, order.FrontOrder, credentials);
				order.ForceUpdate(Operations);
			}
		}

		public PluginOrder GetPluginOrder(INewOrderStub orderStub, ICredentials credentials)
		{
			try
			{
				var order = Operations.SubmitChanges(EditSession, credentials).Get(orderStub);
				return new PluginOrder(order);
			}
			finally
			{
				// Cleared in finally so a failed submit does not leave the next call working in
				// the used session.
				_editSession = null;
			}
		}
	}
}
