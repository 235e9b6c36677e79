/*
 * Wraps a front order together with its domain Order conversion. Both are replaced under one lock
 * so they always change together. The static Services provider supplies the user repository and,
 * when no operation service is given, the operation service as well.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.Users;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Domain.Models
{
	public class PluginOrder
	{
		private readonly object _locker;
		private IOrder _frontOrder;

		public PluginOrder(IOrder order)
		{
			_locker = new object();
			// If Services is unset, the conversion receives a null repository.
			var userRepository = Services?.GetRequiredService<IUserRepository>();
			SetFrontOrder(order, userRepository);
		}

		public static IServiceProvider Services { get; set; }

		public PluginOrder ForceUpdate(IOperationService operations = null)
		{
			var userRepository = Services?.GetRequiredService<IUserRepository>();
			operations ??= Services?.GetRequiredService<IOperationService>();
			// Re-reads the order by its current id and rebuilds both views.
			SetFrontOrder(operations.GetOrderById(FrontOrder.Id), userRepository);
			return this;
		}

		public void SetFrontOrder(IOrder order, IUserRepository userRepository)
		{
			lock (_locker)
			{
				_frontOrder = order;
				Order = order.ToDomainOrder(userRepository);
			}
		}

		public Guid Id => FrontOrder.Id;

		public bool HasClient => FrontOrder.CustomerIds.Count > 0;

		public IClient GetClient()
		{
			// Only the first customer id is used.
			return HasClient ? PluginContext.Operations.TryGetClientById(FrontOrder.CustomerIds[0]) : null;
		}

		public IOrder FrontOrder => _frontOrder;

		public Order Order { get; private set; }

		public decimal GetPrepayment()
		{
			// Sums payments flagged as prepayment, giving zero when there are none.
			return FrontOrder.Payments
				.Where(x => x.IsPrepay)
				.Sum(x => x.Sum);
		}
	}
}
