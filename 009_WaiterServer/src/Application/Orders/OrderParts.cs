using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Network.DTO.OrderCreation;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.ExternalOperations.MarkingOperations;

// The order classes' missing parts: the interfaces their callers use and the other halves of the partial classes.
namespace WaiterServer.Application.Orders.OrderCreators
{
	public interface IOrderCreator
	{
		PluginOrder CreateOrder(OrderDto order, ICredentials credentials);
		PluginOrder CreateFastFoodOrder(Guid? orderTypeId, string orderName, ICredentials credentials);
		/// <summary>Null when no open order has the table.</summary>
		PluginOrder CreateAdditionalOrder(Guid parentOrderTableId, ICredentials credentials);
		PluginOrder CreateOrderFromReserve(IReadOnlyList<GuestDto> guests, Guid? orderTypeId, IReserve reserve, ICredentials credentials);
		PluginOrder CreateBanquetOrder(Guid? orderType, IReserve reserve, ICredentials credentials);
	}

	public interface IOrderCreatorService
	{
		IOperationService Operations { get; }
		PluginOrder CreateOrder(OrderDto order, ICredentials credentials);
		PluginOrder CreateFastFoodOrder(Guid? orderTypeId, string orderName, ICredentials credentials, IReadOnlyList<Guest> guests);
		PluginOrder CreateOrderFromReserve(IReadOnlyList<GuestDto> guests, IReserve reserve, Guid? orderTypeId, ICredentials credentials);
	}

	public partial class OrderCreatorService
	{
		private IEditSession _editSession;

		/// <summary>Creates the order on its tables with its guests (and their products), type and guests count.</summary>
		public PluginOrder CreateOrder(OrderDto order, ICredentials credentials)
		{
			var orderStub = EditSession.CreateOrder(order.Tables.Select(Operations.GetTableById).ToList());

			AddGuests(orderStub, order.Guests);
			SetEstimatedGuestsCount(orderStub, order.EstimatedGuestsCount ?? 0);
			SetOrderType(orderStub, order.OrderType);
			SetOrderSource(orderStub);

			var pluginOrder = GetPluginOrder(orderStub, credentials);
			_orderRepository.Add(pluginOrder.FrontOrder);

			return pluginOrder;
		}
	}
}

namespace WaiterServer.Application.Orders
{
	public partial class OrderEditorFactory
	{
		private readonly IOperationService _operations;
	}

	public partial class OrderEditSessionFactory
	{
		private readonly IOperationService _operations;
	}
}

namespace WaiterServer.Infrastructure.Startup
{
	public partial class OrderRepositoryStartup
	{
		private readonly IOperationService operations;
	}

	public partial class KitchenOrderRepositoryStartup
	{
		private readonly IOperationService operations;
	}
}

namespace WaiterServer.Application.Marking
{
	/// <summary>Marking codes of marked products: whether a product is marked, an item's code, its check.</summary>
	public interface IMarkingProvider
	{
		bool VerifyMarkingCodeEnabled { get; }
		bool IsMarked(IProduct product);
		string? GetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem);
		void SetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem, string markingCode, string reqId);
		/// <summary>The check's request id when the code is allowed, else null.</summary>
		string? VerifyMarkingCode(Guid productId, string markingCode);
	}

	public partial class ExternalMarkingProvider
	{
		private readonly IOperationService _operationService;
	}

	public static partial class MarkingProviderFactory
	{
		// The front's own provider: the second one WaiterToOmvMarkingProvider combines.
		private static Type FrontMarkingProviderType => typeof(WaiterToOmvMarkingProvider).GetConstructors().Single().GetParameters()[1].ParameterType;

		/// <summary>
		/// With the WaiterToOMV plug-in on, the front's own provider combined with the marking plug-in's; else the
		/// marking plug-in's provider when its operations are registered with the front; else the front's own.
		/// </summary>
		private static IMarkingProvider CreateMarkingProvider(IServiceProvider services)
		{
			var operations = services.GetRequiredService<IOperationService>();
			var front = (IMarkingProvider)ActivatorUtilities.CreateInstance(services, FrontMarkingProviderType);
			var waiterToOmv = new WaiterToOmvOperation();
			if (waiterToOmv.Exist(operations) && waiterToOmv.Execute(true, operations))
				return ActivatorUtilities.CreateInstance<WaiterToOmvMarkingProvider>(services, new ExternalMarkingProvider(operations), front);

			return new IsProductMarkedOperation().Exist(operations) ? new ExternalMarkingProvider(operations) : front;
		}
	}
}
