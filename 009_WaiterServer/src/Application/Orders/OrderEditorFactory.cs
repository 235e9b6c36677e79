/*
 * Builds order editors. Create first obtains a session for the order and credentials from the
 * edit-session factory, then wraps that session in a new OrderEditor together with the operation
 * service, preview features and fiscal cheque service. Every call produces a new session and a new
 * editor. OrderCreator uses such an editor to link a reserve's client and change the waiter on
 * banquet orders.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Domain.Models;
using Brarovo.Front.Api.Data.Brd;
using WaiterServer.Infrastructure;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Application.FiscalCheque;

namespace WaiterServer.Application.Orders
{
	[Transient(typeof(IOrderEditorFactory))]
	public partial class OrderEditorFactory : IOrderEditorFactory
	{
		private IOrderEditSessionFactory _editSessionFactory;
		private IPreviewFeatures _previewFeatures;
		private IFiscalChequeService _fiscalChequeService;
		
		public OrderEditorFactory(IOrderEditSessionFactory orderEditSessionFactory, IOperationService operationService, IPreviewFeatures previewFeatures,
			IFiscalChequeService fiscalChequeService)
		{
			_editSessionFactory = orderEditSessionFactory;
			_operations = operationService;
			_previewFeatures = previewFeatures;
			_fiscalChequeService = fiscalChequeService;
		}

		public IOrderEditor Create(PluginOrder order, ICredentials credentials)
		{
			var editSession = _editSessionFactory.Create(order, credentials);
			return new OrderEditor(_operations, editSession, _previewFeatures, _fiscalChequeService);
		}
	}
}
