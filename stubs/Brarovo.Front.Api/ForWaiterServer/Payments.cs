// Stands in for the front's plug-in API: the payments, cheques and fiscal printing members WaiterServer (009)
// calls, with the in-memory host's behaviour behind them: an order is paid with the payment items it holds
// (external ones through their registered payment system), the cash cheque is printed and the order closed;
// and for the fiscal, SBP and alcohol marking plug-ins whose external operations 009 calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.Host.AlcoholMarking;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Data.Payments
{
    /// <summary>What the front puts on the cheque of a payment: an e-receipt to a phone or an e-mail.</summary>
    public sealed class ChequeAdditionalInfo
    {
        public ChequeAdditionalInfo(bool skipPaymentByPhone, string phone = null, string email = null,
            string settlementPlace = null, string buyerName = null, bool isInternetSale = false)
        {
            SkipPaymentByPhone = skipPaymentByPhone;
            Phone = phone;
            Email = email;
            SettlementPlace = settlementPlace;
            BuyerName = buyerName;
            IsInternetSale = isInternetSale;
        }

        public bool SkipPaymentByPhone { get; }
        public string Phone { get; }
        public string Email { get; }
        public string SettlementPlace { get; }
        public string BuyerName { get; }
        public bool IsInternetSale { get; }
    }

    /// <summary>What a payment system keeps with a payment item.</summary>
    public abstract class PaymentItemAdditionalData
    {
    }

    public partial interface IPaymentItem
    {
        /// <summary>Null for the front's own payment types.</summary>
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public partial interface IPaymentType
    {
        bool IsEnabled { get; }
        bool IsHidden { get; }
        /// <summary>Whether a payment of this type may be taken outside the front (the waiter's app).</summary>
        bool CanBeExternalProcessed { get; }
    }
}

namespace Brarovo.Front.Api.Data.Card
{
    /// <summary>A payment of the front's own loyalty card system (version 5.1).</summary>
    public sealed class Card51PaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string CardNumber { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public partial interface IRestaurantSection
    {
        bool FiscalChequeBeforePaymentEnabled { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public partial interface IOrder
    {
        bool IsFiscalizedBeforePayment { get; }
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public partial interface INavigatingToPaymentScreenOperationContext
    {
        ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }
}

namespace Brarovo.Front.Api
{
    /// <summary>The request or answer of an external operation that carries nothing.</summary>
    [Serializable]
    public struct VoidValue
    {
        public static readonly VoidValue Default = default;
    }

    public partial interface INotificationService
    {
        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
    }

    public partial interface IOperationService
    {
        IReadOnlyList<ITerminal> GetTerminals();
        /// <summary>(Menu area; the web admin's settings page lists them.)</summary>
        IReadOnlyList<IPriceCategory> GetPriceCategories();
        ICredentials AuthenticateByUser(IUser user, Guid authorId);
        IRestaurantSection TryGetRestaurantSectionById(Guid id);
        string GetPaymentSystemKey(IPaymentType paymentType);
        /// <summary>Cash types whose sum may stay with the user who takes it (paid out on the user).</summary>
        IReadOnlyList<IPaymentType> GetPaymentTypesToPayOutOnUser();
        /// <summary>Prints the fiscal cheque of an unpaid order; the order is then fiscalized before payment.</summary>
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool ignoreCashMachineErrors, ICredentials credentials, ChequeAdditionalInfo printedChequeAdditionalInfo);
        /// <summary>Pays the order with its payment items; refused unless they cover the order's sum.</summary>
        void PayOrder(IOrder order, bool ignoreCashMachineErrors, ICredentials credentials, ChequeAdditionalInfo additionalInfo);
        /// <summary>Adds the sum of the cash type, paid out on the user, to the order's payment items and pays the order.</summary>
        void PayOrderAndPayOutOnUser(IOrder order, bool ignoreCashMachineErrors, IPaymentType paymentType, decimal sum, ICredentials credentials, ChequeAdditionalInfo additionalInfo);
    }
}

namespace Brarovo.Front.Api.Editors
{
    public partial interface IEditSession
    {
        bool HasChanges { get; }
        /// <summary>Lets the marked item be paid without its marking code scanned.</summary>
        void SkipScanningOrderItemMarkingCode(IOrderStub order, IOrderProductItemStub orderItem);
    }
}

namespace Brarovo.Front.Api.Host
{
    public partial class EditSession
    {
        public bool HasChanges => Actions.Count > 0;

        public void SkipScanningOrderItemMarkingCode(IOrderStub order, IOrderProductItemStub orderItem) =>
            Add(order, o => ChangeItem(o, orderItem.Id, i => i.MarkingCodeScanSkipped = true));
    }

    public partial class ProductItem
    {
        public bool MarkingCodeScanSkipped { get; set; }
    }

    public partial class PaymentType
    {
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
        public bool CanBeExternalProcessed { get; set; } = true;
    }

    public partial class PaymentItem
    {
        public PaymentItemAdditionalData AdditionalData { get; set; }
    }

    public partial class InMemoryHost
    {
        /// <summary>Module ids of the fiscal, SBP and alcohol marking plug-ins the in-memory front can run beside the plug-ins.</summary>
        public const int FiscalModuleId = 21016318, SbpModuleId = 9003, AlcoholMarkingModuleId = 21059501;

        /// <summary>
        /// Runs the fiscal plug-in beside the plug-ins: Waiter2Fiscal.Ping answers, PrintFiscalCheque((order id, user id))
        /// prints the order's fiscal cheque for that user on this terminal.
        /// </summary>
        public IDisposable InstallFiscalPlugin() => AsPlugin(FiscalModuleId, () => new[]
        {
            Operations.RegisterExternalOperation<VoidValue, VoidValue>("Waiter2Fiscal", "Ping", call => VoidValue.Default),
            Operations.RegisterExternalOperation<(Guid orderId, Guid userId), bool>("Waiter2Fiscal", "PrintFiscalCheque", call =>
            {
                var user = Users.First(u => u.Id == call.request.userId);
                Operations.PrintFiscalChequeBeforePaymentOrder(Operations.GetOrderById(call.request.orderId), true, new Credentials(user), null);
                return true;
            })
        });

        /// <summary>
        /// Runs the SBP plug-in beside the plug-ins: GetSbpPaymentUrl(order id) answers the link of the order's unpaid
        /// rest (on this machine), GetSbpLogo the plug-in's logo (SVG).
        /// </summary>
        public IDisposable InstallSbpPlugin() => AsPlugin(SbpModuleId, () => new[]
        {
            Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", call =>
            {
                var order = Operations.GetOrderById(call.request);
                return $"http://127.0.0.1/sbp/pay?order={order.Number}&sum={order.ResultSum - order.Payments.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum):0.00}";
            }),
            Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "GetSbpLogo", call =>
                "<svg xmlns=\"http://www.w3.org/2000/svg\"><text>SBP</text></svg>")
        });

        /// <summary>
        /// Runs the alcohol marking plug-in beside the plug-ins with draught beer on: each product (by number) is poured
        /// in portions of the volume (litres) from one tap whose keg has the commodity mark. GetConfig,
        /// GetAllMenuItemProductInfos and GetAllKegTaps answer from them in the plug-in's own types.
        /// </summary>
        public IDisposable InstallAlcoholMarkingPlugin(params (string productNumber, decimal portionVolume, string kegMark)[] taps)
        {
            var kegs = taps.Select(t => (menuItem: Products.First(p => p.Number == t.productNumber).Id, keg: Guid.NewGuid(), t.portionVolume, t.kegMark)).ToList();
            return AsPlugin(AlcoholMarkingModuleId, () => new[]
            {
                Operations.RegisterExternalOperation<byte[], AlcoholMarkingPluginConfig>("AlcoholMarkingPlugin", "GetConfig", call =>
                    new AlcoholMarkingPluginConfig { IsUseDraughtBeer = kegs.Count > 0 }),
                Operations.RegisterExternalOperation<byte[], List<MenuItemProductInfoEntityItem>>("AlcoholMarkingPlugin", "GetAllMenuItemProductInfos", call =>
                    kegs.Select(k => new MenuItemProductInfoEntityItem { MenuItemId = k.menuItem, RawProductId = k.keg, Volume = k.portionVolume, IsUse = true }).ToList()),
                Operations.RegisterExternalOperation<byte[], List<TapKegEntityItem>>("AlcoholMarkingPlugin", "GetAllKegTaps", call =>
                    kegs.Select(k => new TapKegEntityItem { ProductId = k.keg, CommodityMark = k.kegMark }).ToList())
            });
        }

        /// <summary>Registers another plug-in's operations under its module id; disposing the answer removes them.</summary>
        public static IDisposable AsPlugin(int moduleId, Func<IDisposable[]> register)
        {
            var previous = PluginModuleId;
            PluginModuleId = moduleId;
            try
            {
                var registrations = register();
                return new Unsubscriber(() => { foreach (var registration in registrations) registration.Dispose(); });
            }
            finally
            {
                PluginModuleId = previous;
            }
        }

        /// <summary>The back office sets up a payment type (e.g. one of a plug-in's payment system).</summary>
        public PaymentType AddPaymentType(string name, PaymentTypeKind kind, string paymentSystemKey = null)
        {
            var type = new PaymentType { Id = Guid.NewGuid(), Name = name, Kind = kind, PaymentSystemKey = paymentSystemKey };
            lock (Sync) ((List<PaymentType>)PaymentTypes).Add(type);
            return type;
        }
    }

    public partial class Restaurant
    {
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
    }

    public partial class Order
    {
        public bool IsFiscalizedBeforePayment { get; set; }
    }

    public partial class NavigatingToPaymentScreenContext
    {
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }

    public partial class NotificationService
    {
        public Notification<(IOrder order, IUser user)> OrderBillCancelled { get; } = new Notification<(IOrder, IUser)>();
        IObservable<(IOrder order, IUser user)> INotificationService.OrderBillCancelled => OrderBillCancelled;
    }

    public partial class OperationService
    {
        /// <summary>Fires BeforeOrderBill, asks BillChequePrinting for additions, prints the bill and marks the order billed.</summary>
        internal void PrintBill(IOrder order, ICredentials credentials, IViewManager viewManager)
        {
            var stored = GetOrderById(order.Id);
            _host.Notifications.BeforeOrderBill.Fire((stored, GetUser(credentials), new OperationService(_host, order.Id), viewManager));
            var additions = _host.Notifications.BillChequePrinting.Fire(order.Id);
            stored = GetOrderById(order.Id);
            var doc = new XElement("doc");
            void Add(IEnumerable<XElement> parts) { foreach (var part in parts.Where(p => p != null)) doc.Add(part.Elements()); }
            Add(additions.Select(a => a.BeforeHeader));
            doc.Add(new XElement("center", _host.Restaurant.Name), new XElement("center", $"Bill for order #{stored.Number}"));
            Add(additions.Select(a => a.AfterHeader));
            doc.Add(new XElement("line"));
            foreach (var item in stored.Items.OfType<IOrderProductItem>())
                doc.Add(new XElement("f0", $"{item.Product.Name} x {item.Amount:0.###} = {item.Cost:0.00}"));
            Add(additions.Select(a => a.BeforeFooter));
            doc.Add(new XElement("line"), new XElement("f0", $"Total: {stored.ResultSum:0.00}"));
            Add(additions.Select(a => a.AfterFooter));
            _host.PrintText(_host.ReceiptPrinter.Name, InMemoryHost.Render(doc));
            Submit(GetOrderById(order.Id), credentials, o => o.Status = OrderStatus.Bill);
        }

        /// <summary>
        /// Another plug-in's answer crosses to the caller as the front passes it: serialized, and read back
        /// into the caller's own types through its binder.
        /// </summary>
        private static TResponse CallAcrossPlugins<TResponse>(Delegate operation, object request, SerializationBinder binder)
        {
            object answer;
            try
            {
                answer = operation.DynamicInvoke(request);
            }
            catch (Exception e)
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationFailed, (e.InnerException ?? e).Message, e.InnerException ?? e);
            }
            if (answer == null) return default;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, answer);
                stream.Position = 0;
                return (TResponse)new BinaryFormatter { Binder = binder }.Deserialize(stream);
            }
        }

        public ICredentials AuthenticateByUser(IUser user, Guid authorId) =>
            new Credentials(_host.Users.FirstOrDefault(u => u.Id == user.Id) ?? throw new AuthenticationException($"User {user.Id} not found"));

        // The in-memory front has one terminal.
        public IReadOnlyList<ITerminal> GetTerminals() => new ITerminal[] { _host.Terminal };

        public IReadOnlyList<IPriceCategory> GetPriceCategories() =>
            _host.TerminalsGroup.PriceCategory == null ? new IPriceCategory[0] : new[] { _host.TerminalsGroup.PriceCategory };

        public IRestaurantSection TryGetRestaurantSectionById(Guid id) =>
            _host.Tables.Select(t => t.Section).FirstOrDefault(s => s.Id == id);

        public string GetPaymentSystemKey(IPaymentType paymentType) => paymentType.PaymentSystemKey;

        public IReadOnlyList<IPaymentType> GetPaymentTypesToPayOutOnUser() =>
            _host.PaymentTypes.Where(t => t.Kind == PaymentTypeKind.Cash && t.IsEnabled).ToList();

        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool ignoreCashMachineErrors, ICredentials credentials, ChequeAdditionalInfo printedChequeAdditionalInfo)
        {
            var stored = GetOrderById(order.Id);
            if (stored.Status == OrderStatus.Closed || stored.Status == OrderStatus.Deleted)
                throw new PaymentActionFailedException($"Order {stored.Number} is {stored.Status}");
            if (stored.IsFiscalizedBeforePayment)
                throw new PaymentActionFailedException($"Order {stored.Number} is already fiscalized");
            _host.PrintText(_host.ReceiptPrinter.Name, $"Fiscal cheque, order #{stored.Number}{Environment.NewLine}Total: {stored.ResultSum:0.00}{Environment.NewLine}");
            Submit(GetOrderById(order.Id), credentials, o => o.IsFiscalizedBeforePayment = true);
        }

        public void PayOrderAndPayOutOnUser(IOrder order, bool ignoreCashMachineErrors, IPaymentType paymentType, decimal sum, ICredentials credentials, ChequeAdditionalInfo additionalInfo)
        {
            if (!GetPaymentTypesToPayOutOnUser().Any(t => t.Id == paymentType.Id))
                throw new PaymentActionFailedException($"Payment type {paymentType.Name} cannot be paid out on a user");
            Submit(GetOrderById(order.Id), credentials, o => o.PaymentList.Add(new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType }));
            PayOrder(order, ignoreCashMachineErrors, credentials, additionalInfo);
        }

        public void PayOrder(IOrder order, bool ignoreCashMachineErrors, ICredentials credentials, ChequeAdditionalInfo additionalInfo)
        {
            var stored = GetOrderById(order.Id);
            if (stored.Status == OrderStatus.Closed || stored.Status == OrderStatus.Deleted)
                throw new PaymentActionFailedException($"Order {stored.Number} is {stored.Status}");
            var paid = stored.Payments.Sum(p => p.Sum);
            if (paid != stored.ResultSum)
                throw new PaymentActionFailedException("Payment failed", "Sum mismatch", $"Payment items of order {stored.Number} sum to {paid:0.00}, the order to {stored.ResultSum:0.00}");

            var user = (User)GetUser(credentials);
            foreach (var payment in stored.Payments.Where(p => p.Status == PaymentStatus.New && p.IsExternal).ToList())
            {
                IPaymentProcessor processor;
                lock (_host.Sync) _host.PaymentProcessors.TryGetValue(payment.Type.PaymentSystemKey ?? "", out processor);
                if (processor == null)
                    throw new PaymentActionFailedException($"No payment system {payment.Type.PaymentSystemKey} is registered");
                // Paid from the API, without the cashier: silently when the payment system can.
                var context = new PaymentDataContext(payment.CustomData);
                if (processor.CanPaySilently(payment.Sum, order.Id, payment.Type.Id, context))
                    processor.PaySilently(payment.Sum, GetOrderById(order.Id), payment, Guid.NewGuid(), _host.PointsOfSale.First(), user, _host.ReceiptPrinter, context);
                else
                    processor.Pay(payment.Sum, GetOrderById(order.Id), payment, Guid.NewGuid(), _host.PointsOfSale.First(), user, this, _host.ReceiptPrinter, _host.ViewManager, context);
                Submit(GetOrderById(order.Id), credentials, o => ((PaymentItem)o.PaymentList.First(p => p.Id == payment.Id)).CustomData = context.GetCustomData());
            }

            PrintCashCheque(stored, additionalInfo);

            Submit(GetOrderById(order.Id), credentials, o =>
            {
                foreach (var payment in o.PaymentList.Cast<PaymentItem>()) payment.Status = PaymentStatus.Processed;
                o.Status = OrderStatus.Closed;
                o.CloseTime = DateTime.Now;
            });
        }

        /// <summary>Asks CashChequePrinting for additions and prints the cash cheque of the paid order.</summary>
        internal void PrintCashCheque(IOrder stored, ChequeAdditionalInfo additionalInfo)
        {
            var additions = _host.Notifications.CashChequePrinting.Fire(stored.Id);
            var doc = new XElement("doc", new XElement("center", _host.Restaurant.Name), new XElement("center", $"Cash cheque, order #{stored.Number}"), new XElement("line"));
            foreach (var part in additions.Where(a => a?.BeforeCheque != null)) doc.AddFirst(part.BeforeCheque.Elements());
            foreach (var item in stored.Items.OfType<IOrderProductItem>())
                doc.Add(new XElement("f0", $"{item.Product.Name} x {item.Amount:0.###} = {item.Cost:0.00}"));
            foreach (var payment in stored.Payments) doc.Add(new XElement("f0", $"{payment.Type.Name}: {payment.Sum:0.00}"));
            if (additionalInfo?.SkipPaymentByPhone == false)
                doc.Add(new XElement("f0", $"E-receipt to {additionalInfo.Phone ?? additionalInfo.Email}"));
            foreach (var part in additions.Where(a => a?.AfterCheque != null)) doc.Add(part.AfterCheque.Elements());
            _host.PrintText(_host.ReceiptPrinter.Name, InMemoryHost.Render(doc));
        }
    }
}

// The alcohol marking plug-in's own types of its answers (the caller reads them into its copies by name).
namespace Brarovo.Front.Api.Host.AlcoholMarking
{
    [Serializable]
    public class AlcoholMarkingPluginConfig
    {
        public bool IsUseDraughtBeer { get; set; }
    }

    [Serializable]
    public enum AlcoholProductType
    {
        DraughtBeer,
    }

    /// <summary>A menu item poured from a keg of the raw product, in portions of the volume.</summary>
    [Serializable]
    public class MenuItemProductInfoEntityItem
    {
        public Guid MenuItemId { get; set; }
        public Guid RawProductId { get; set; }
        public decimal Volume { get; set; }
        public bool IsUse { get; set; }
        public AlcoholProductType AlcoholProductType { get; set; }
    }

    /// <summary>A tap with a keg of the raw product.</summary>
    [Serializable]
    public class TapKegEntityItem
    {
        public Guid? ProductId { get; set; }
        public string CommodityMark { get; set; } = string.Empty;
    }
}

// The front's printing markup for a plug-in's cheque parts: a table of cells in columns.
namespace Brarovo.Framework.Common.Print.Tags.Xml
{
    public class Table : XElement
    {
        public Table(Columns columns, Cells cells) : base("table", columns, cells) { }
    }

    public class Columns : XElement
    {
        public Columns(params Column[] columns) : base("columns", columns) { }
    }

    public class Column : XElement
    {
        public Column(params XAttribute[] attributes) : base("column", attributes) { }
    }

    public class WidthAttr : XAttribute
    {
        public WidthAttr(int width) : base("width", width) { }
    }

    public class AlignAttr : XAttribute
    {
        private AlignAttr(string align) : base("align", align) { }
        public static AlignAttr Center => new AlignAttr("center");
        public static AlignAttr Right => new AlignAttr("right");
    }

    /// <summary>The cells fill the columns row by row.</summary>
    public class Cells : XElement
    {
        public Cells(params Cell[] cells) : base("cells", cells) { }
    }

    /// <summary>A cell that spans the whole row.</summary>
    public class Cell : XElement
    {
        public Cell(string text) : this("c", text) { }
        protected Cell(string name, string text) : base(name, text) { }
    }

    /// <summary>A cell in one column.</summary>
    public class TextCell : Cell
    {
        public TextCell(string text) : base("ct", text) { }
    }

    /// <summary>A row filled with the symbol.</summary>
    public class LineCell : Cell
    {
        public LineCell(string symbol) : base("lc", symbol) { }
    }
}
