/*
 * Opens an edit session for a given PluginOrder by passing the order and credentials to the
 * operation service's CreateOrderEditSession.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;

namespace WaiterServer.Application.Orders
{
	[Transient(typeof(IOrderEditSessionFactory))]
	public partial class OrderEditSessionFactory : IOrderEditSessionFactory
	{
		public OrderEditSessionFactory(IOperationService operationService)
		{
			_operations = operationService;
		}
		
		public IOrderEditSession Create(PluginOrder order, ICredentials credentials)
		{
			return _operations.CreateOrderEditSession(order, credentials);
		}
	}
}
