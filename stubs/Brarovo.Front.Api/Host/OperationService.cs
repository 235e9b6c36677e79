// Stands in for the front's plug-in API: the in-memory host's IOperationService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Host
{
    public partial class OperationService : IOperationService
    {
        private readonly InMemoryHost _host;
        // The order this service may edit although it is open on the screen (the current-order context).
        private readonly Guid? _contextOrderId;
        // The front's own service: the cashier's edits are never refused as "in use".
        private readonly bool _isFront;

        public OperationService(InMemoryHost host, Guid? contextOrderId = null, bool isFront = false)
        {
            _host = host;
            _contextOrderId = contextOrderId;
            _isFront = isFront;
        }

        public IRestaurant GetHostRestaurant() => _host.Restaurant;
        public ITerminal GetHostTerminal() => _host.Terminal;
        public ITerminalsGroup GetHostTerminalsGroup() => _host.TerminalsGroup;
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => _host.PointsOfSale;

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = _host.Users.FirstOrDefault(u => u.Pin == pin)
                ?? throw new AuthenticationException("Wrong pin code");
            return new Credentials(user);
        }

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_host.Sync) return _host.Orders.TryGetValue(orderId, out var order) ? order : null;
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false)
        {
            lock (_host.Sync) return _host.Orders.Values.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).OrderBy(o => o.Number).ToList();
        }

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            if (!(_host.CurrentScreen is IOrderEditScreen screen))
                throw new NotSupportedException("No order is open on the order edit screen");
            var order = GetOrderById(screen.Order.Id);
            callback((order, new OperationService(_host, order.Id), _host.ViewManager));
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            var session = CreateEditSession();
            session.AddOrderExternalData(key, value, isPublic, order);
            SubmitChanges(session, credentials);
        }

        public void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials) =>
            AddOrderExternalData(key, value, false, order, credentials);

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            var session = CreateEditSession();
            session.DeleteOrderExternalData(key, order);
            SubmitChanges(session, credentials);
        }

        public IEditSession CreateEditSession() => new EditSession(_host);

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession) => SubmitChanges(editSession, credentials);

        /// <summary>
        /// Applies the edits to copies of the orders and stores them all with the next revision, or none
        /// when an edit fails; then fires OrderChanged for each.
        /// </summary>
        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var user = (credentials as Credentials)?.User ?? throw new AuthenticationException("Credentials are not valid");
            var changed = new Dictionary<Guid, Order>();
            var created = new HashSet<Guid>();
            lock (_host.Sync)
            {
                foreach (var edit in ((EditSession)editSession).Edits)
                {
                    var id = edit.Order.Id;
                    if (!changed.TryGetValue(id, out var order))
                    {
                        if (edit.Create != null)
                        {
                            order = edit.Create();
                            order.Cashier = order.Waiter = user;
                            created.Add(id);
                        }
                        else
                        {
                            if (!_host.Orders.TryGetValue(id, out var stored))
                                throw new EntityNotFoundException($"Order {id} not found");
                            if (edit.Order is IOrder snapshot && snapshot.Revision != stored.Revision)
                                throw new EntityModifiedException($"Order {stored.Number} was changed (revision {snapshot.Revision}, now {stored.Revision})");
                            if (!_isFront && _contextOrderId != id && _host.IsOnScreen(id))
                                throw new EntityAlreadyInUseException($"Order {stored.Number} is open on the front");
                            order = stored.Clone();
                        }
                        changed[id] = order;
                    }
                    edit.Apply(order);
                }
                foreach (var order in changed.Values)
                {
                    order.Revision = created.Contains(order.Id) ? 1 : order.Revision + 1;
                    order.Attach(_host, user);
                    _host.Orders[order.Id] = order;
                }
            }
            foreach (var order in changed.Values)
            {
                var eventType = created.Contains(order.Id) ? EntityEventType.Created
                    : order.Status == OrderStatus.Deleted ? EntityEventType.Removed : EntityEventType.Updated;
                _host.Notifications.OrderChanged.Fire(new EntityChangedEventArgs<IOrder>(eventType, order));
                _host.UpdateKitchenOrder(order);
            }
            ((EditSession)editSession).AfterSubmit();
            return new SubmittedEntities(_host, changed.Values.ToList());
        }

        public IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials)
        {
            lock (_host.Sync)
                return _host.Clients.Where(c => c.Name.IndexOf(searchValue, StringComparison.OrdinalIgnoreCase) >= 0
                    || c.CardNumber == searchValue || c.PhoneList.Any(p => p.PhoneValue == searchValue)).ToList();
        }

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            if (!(credentials is Credentials)) throw new AuthenticationException("Credentials are not valid");
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber, PhoneList = phones ?? new List<PhoneDto>() };
            lock (_host.Sync) _host.Clients.Add(client);
            return client;
        }

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            var session = CreateEditSession();
            session.AddClientToOrder(client, order);
            SubmitChanges(session, credentials);
        }

        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            var session = CreateEditSession();
            session.RemoveOrderClient(client, order);
            SubmitChanges(session, credentials);
        }

        public void AddNotificationMessage(string message, string title) => _host.Show("Notification", title, message);
        public void AddWarningMessage(string message, string title) => _host.Show("Warning", title, message);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
            _host.AddButton(new PluginButton(caption, callback, null));

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            _host.AddButton(new PluginButton(caption, null, callback));

        public IPrinterRef TryGetStickerPrinter(string printerName) =>
            _host.StickerPrinter != null && (printerName == null || printerName == _host.StickerPrinter.Name) ? _host.StickerPrinter : null;

        public bool Print(IPrinterRef printer, Document document)
        {
            _host.PrintText(printer.Name, InMemoryHost.Render(document.Markup));
            return true;
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            lock (_host.Sync)
            {
                if (_host.PaymentProcessors.ContainsKey(paymentProcessor.PaymentSystemKey))
                    throw new InvalidOperationException($"Payment system {paymentProcessor.PaymentSystemKey} is already registered");
                _host.PaymentProcessors[paymentProcessor.PaymentSystemKey] = paymentProcessor;
            }
            return new Unsubscriber(() => { lock (_host.Sync) _host.PaymentProcessors.Remove(paymentProcessor.PaymentSystemKey); });
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, ITerminal callerTerminal), TResponse> callback)
        {
            var key = (InMemoryHost.PluginModuleId, serviceName, operationName);
            lock (_host.Sync)
            {
                if (_host.ExternalOperations.ContainsKey(key))
                    throw new InvalidOperationException($"External operation {serviceName}.{operationName} is already registered");
                _host.ExternalOperations[key] = callback;
            }
            return new Unsubscriber(() => { lock (_host.Sync) _host.ExternalOperations.Remove(key); });
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int pluginId, string pluginName, string operationName, TRequest request, ITerminal terminal = null, SerializationBinder serializationBinder = null)
        {
            if (terminal != null && terminal.Id != _host.Terminal.Id)
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.TerminalNotAvailable, $"Terminal {terminal.Name} is not available");
            Delegate operation;
            lock (_host.Sync) _host.ExternalOperations.TryGetValue((pluginId, pluginName, operationName), out operation);
            if (operation == null)
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotFound, $"Operation {pluginName}.{operationName} of module {pluginId} not found");
            if (serializationBinder != null)
                return CallAcrossPlugins<TResponse>(operation, (request, (ITerminal)_host.Terminal), serializationBinder);
            if (!(operation is Func<(TRequest, ITerminal), TResponse> call))
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationFailed, $"Operation {pluginName}.{operationName} takes other types");
            try
            {
                return call((request, _host.Terminal));
            }
            catch (Exception e)
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationFailed, e.Message, e);
            }
        }

        public IReadOnlyList<(int pluginId, string serviceName, string name)> GetExternalOperations()
        {
            lock (_host.Sync) return _host.ExternalOperations.Keys.ToList();
        }
    }
}
