// Stands in for the front's plug-in API: what the cashier does on the in-memory front, with the notifications the front fires.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.Host
{
    public partial class InMemoryHost
    {
        public User CurrentUser { get; private set; }

        private Credentials CashierCredentials =>
            new Credentials(CurrentUser ?? throw new InvalidOperationException("No user is logged in"));

        public User Login(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Wrong pin code");
            user.IsSessionOpen = true;
            CurrentUser = user;
            Notifications.UserSessionChanged.Fire(new IUser[] { user });
            Notifications.UserChanged.Fire(new EntityChangedEventArgs<IUser>(EntityEventType.Updated, user));
            return user;
        }

        public void Logout()
        {
            var user = CurrentUser ?? throw new InvalidOperationException("No user is logged in");
            user.IsSessionOpen = false;
            CurrentUser = null;
            Notifications.UserSessionChanged.Fire(new IUser[] { user });
            Notifications.UserChanged.Fire(new EntityChangedEventArgs<IUser>(EntityEventType.Updated, user));
        }

        public CafeSession OpenCafeSession()
        {
            if (CafeSession != null) throw new InvalidOperationException($"Cafe session {CafeSession.Number} is already open");
            var manager = CashierCredentials.User;
            CafeSession = new CafeSession { Id = Guid.NewGuid(), Number = ++_lastCafeSessionNumber, OpenTime = DateTime.Now, ResponsibleManager = manager };
            Notifications.CafeSessionChanged.Fire(new EntityChangedEventArgs<ICafeSession>(EntityEventType.Created, CafeSession));
            return CafeSession;
        }

        private int _lastCafeSessionNumber;

        public void CloseCafeSession()
        {
            var session = CafeSession ?? throw new InvalidOperationException("No cafe session is open");
            var open = Operations.GetOrders().Where(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill).Select(o => o.Number).ToList();
            if (open.Count > 0) throw new InvalidOperationException($"Orders {string.Join(", ", open)} are not closed");
            session.CloseTime = DateTime.Now;
            CafeSession = null;
            Notifications.CafeSessionChanged.Fire(new EntityChangedEventArgs<ICafeSession>(EntityEventType.Removed, session));
        }

        public IOrder FindOrder(int number) =>
            Operations.GetOrders(true).FirstOrDefault(o => o.Number == number) ?? throw new EntityNotFoundException($"Order #{number} not found");

        private IOrder Edit(IOrder order, Action<EditSession> edit)
        {
            var session = new EditSession(this);
            edit(session);
            return FrontOperations.SubmitChanges(session, CashierCredentials).Get(order);
        }

        private IOrder FindOpenOrder(int number)
        {
            var order = FindOrder(number);
            if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order #{number} is {order.Status}");
            return order;
        }

        public IOrder CreateOrder(int tableNumber)
        {
            if (CafeSession == null) throw new InvalidOperationException("Open the cafe session first");
            var table = Tables.FirstOrDefault(t => t.Number == tableNumber) ?? throw new EntityNotFoundException($"Table {tableNumber} not found");
            var session = new EditSession(this);
            var stub = session.CreateOrder(table);
            return FrontOperations.SubmitChanges(session, CashierCredentials).Get(stub);
        }

        /// <summary>Opens the order on the order edit screen (ScreenChanged); plug-ins can then edit it only through TryEditCurrentOrder.</summary>
        public IOrder OpenOrder(int number)
        {
            var order = FindOpenOrder(number);
            ShowScreen(new OrderEditScreen(order));
            return order;
        }

        public void ShowMainScreen() => ShowScreen(new MainScreen());

        public IOrder AddProduct(int orderNumber, string productNumber, decimal amount)
        {
            var product = Products.FirstOrDefault(p => p.Number == productNumber) ?? throw new EntityNotFoundException($"Product {productNumber} not found");
            var order = FindOpenOrder(orderNumber);
            return Edit(order, s => s.AddOrderProductItem(amount, product, order));
        }

        /// <summary>Changes the amount of the order's item (1-based); 0 removes it.</summary>
        public IOrder ChangeAmount(int orderNumber, int itemIndex, decimal amount)
        {
            var order = FindOpenOrder(orderNumber);
            if (itemIndex < 1 || itemIndex > order.Items.Count) throw new ArgumentOutOfRangeException(nameof(itemIndex), $"Order #{orderNumber} has {order.Items.Count} items");
            var item = (IOrderProductItem)order.Items[itemIndex - 1];
            return Edit(order, s =>
            {
                if (amount == 0) s.DeleteOrderItem(item, order);
                else s.ChangeOrderItemAmount(amount, item, order);
            });
        }

        /// <summary>Fires BeforeOrderBill, asks BillChequePrinting for additions, prints the bill and marks the order billed.</summary>
        public IOrder PrintBill(int number)
        {
            var order = FindOpenOrder(number);
            FrontOperations.PrintBill(order, CashierCredentials, ViewManager);
            return Operations.GetOrderById(order.Id);
        }

        /// <summary>Fires NavigatingToPaymentScreen; shows the payment screen unless a handler cancelled.</summary>
        public bool GoToPaymentScreen(int number)
        {
            var order = FindOpenOrder(number);
            var context = new NavigatingToPaymentScreenContext();
            Notifications.NavigatingToPaymentScreen.Fire((order, PointsOfSale.First(), new OperationService(this, order.Id), ViewManager, context));
            if (context.Cancel) return false;
            ShowScreen(new PaymentScreen(Operations.GetOrderById(order.Id)));
            return true;
        }

        /// <summary>
        /// Pays the rest of the order with the payment type (a plug-in's payment system for an external
        /// type); when the order is paid in full, prints the cash cheque and closes it.
        /// </summary>
        public IOrder Pay(int number, string paymentTypeName)
        {
            var order = FindOpenOrder(number);
            var type = PaymentTypes.FirstOrDefault(t => string.Equals(t.Name, paymentTypeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new EntityNotFoundException($"Payment type {paymentTypeName} not found");
            var rest = order.ResultSum - order.Payments.Sum(p => p.Sum);
            if (rest > 0)
            {
                if (type.Kind == PaymentTypeKind.External) PayExternal(order, type, rest);
                else Edit(order, s =>
                {
                    var payment = s.AddPaymentItem(rest, type, order);
                    s.ChangePaymentItemStatus(PaymentStatus.Processed, payment, order);
                });
            }
            order = Operations.GetOrderById(order.Id);
            if (order.Payments.Sum(p => p.Sum) < order.ResultSum)
            {
                Show("Payment", "Order #" + order.Number, $"{order.ResultSum - order.Payments.Sum(p => p.Sum):0.00} left to pay");
                return order;
            }
            FrontOperations.PrintCashCheque(order, null);
            order = Edit(order, s => s.ChangeOrderStatus(OrderStatus.Closed, order));
            ShowMainScreen();
            return order;
        }

        private void PayExternal(IOrder order, PaymentType type, decimal sum)
        {
            IPaymentProcessor processor;
            lock (Sync) PaymentProcessors.TryGetValue(type.PaymentSystemKey ?? "", out processor);
            if (processor == null) throw new InvalidOperationException($"No payment system {type.PaymentSystemKey} is registered");
            var operations = new OperationService(this, order.Id);
            var context = new PaymentDataContext();
            processor.CollectData(order.Id, type.Id, CashierCredentials.User, ReceiptPrinter, ViewManager, context);
            var session = new EditSession(this);
            var stub = session.AddExternalPaymentItem(sum, false, new ExternalPaymentItemAdditionalData { CustomData = context.GetCustomData() }, null, type, order);
            var item = FrontOperations.SubmitChanges(session, CashierCredentials).Get(stub);
            try
            {
                processor.OnPaymentAdded(Operations.GetOrderById(order.Id), item, CashierCredentials.User, operations, ReceiptPrinter, ViewManager, context);
            }
            catch (PaymentActionCancelledException)
            {
                // The payment system cancelled the front's pending payment (it may have written its own).
                var current = Operations.GetOrderById(order.Id);
                if (current.Payments.Any(p => p.Id == item.Id)) Edit(current, s => s.DeletePaymentItem(item, current));
            }
            var updated = Operations.GetOrderById(order.Id);
            foreach (var payment in updated.Payments.Where(p => p.IsExternal && p.Status == PaymentStatus.New && p.Type.PaymentSystemKey == type.PaymentSystemKey).ToList())
            {
                var paymentContext = new PaymentDataContext(payment.CustomData);
                processor.Pay(payment.Sum, updated, payment, Guid.NewGuid(), PointsOfSale.First(), CashierCredentials.User, operations, ReceiptPrinter, ViewManager, paymentContext);
                updated = Edit(updated, s =>
                {
                    s.ChangePaymentItemCustomData(paymentContext.GetCustomData(), payment, updated);
                    s.ChangePaymentItemStatus(PaymentStatus.Processed, payment, updated);
                });
            }
        }

        public IOrder DeleteOrder(int number)
        {
            var order = FindOpenOrder(number);
            if (CurrentScreen is IOrderEditScreen screen && screen.Order.Id == order.Id) ShowMainScreen();
            return Edit(order, s => s.ChangeOrderStatus(OrderStatus.Deleted, order));
        }

        /// <summary>Presses the plug-in button (1-based, as listed by <see cref="GetButtons"/>).</summary>
        public void PressButton(int index)
        {
            var buttons = GetButtons();
            if (index < 1 || index > buttons.Count) throw new ArgumentOutOfRangeException(nameof(index), $"There are {buttons.Count} buttons");
            var button = buttons[index - 1];
            if (!button.OnOrderEditScreen)
            {
                button.PluginsMenuCallback((ViewManager, ReceiptPrinter));
                return;
            }
            if (!(CurrentScreen is IOrderEditScreen screen)) throw new InvalidOperationException("Open an order first: the button is on the order edit screen");
            var order = Operations.GetOrderById(screen.Order.Id);
            button.OrderEditCallback((order, new OperationService(this, order.Id), ViewManager));
        }
    }
}
