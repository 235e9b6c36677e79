// Stands in for the front's plug-in API: the operations a plug-in asks of the front.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        // Organization
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();

        // Security
        /// <exception cref="Exceptions.AuthenticationException">No user has this pin.</exception>
        ICredentials AuthenticateByPin(string pin);

        // Orders
        /// <exception cref="Exceptions.EntityNotFoundException">No such order.</exception>
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false);

        /// <summary>Runs the callback in the context of the order open on the order edit screen.</summary>
        /// <exception cref="NotSupportedException">No order edit screen is shown.</exception>
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        // Edit sessions
        IEditSession CreateEditSession();
        /// <exception cref="Exceptions.EntityModifiedException">An edited order changed since it was read.</exception>
        /// <exception cref="Exceptions.EntityAlreadyInUseException">An edited order is open on the front's screen.</exception>
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);

        // Clients
        IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);

        // UI
        void AddNotificationMessage(string message, string title);
        void AddWarningMessage(string message, string title);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);

        // Printing
        IPrinterRef TryGetStickerPrinter(string printerName);
        bool Print(IPrinterRef printer, Document document);

        // Payments
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);

        // External operations: calls between plug-ins, possibly on another terminal of the group.
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, ITerminal callerTerminal), TResponse> callback);
        /// <exception cref="Exceptions.ExternalOperationCallingException">No such operation, or it failed.</exception>
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginId, string pluginName, string operationName, TRequest request, ITerminal terminal = null, SerializationBinder serializationBinder = null);
        IReadOnlyList<(int pluginId, string serviceName, string name)> GetExternalOperations();
    }
}
