// Stands in for the front's plug-in API: the plain in-memory front behind it (state, services, data file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.Host
{
    public partial class InMemoryHost
    {
        private static readonly AsyncLocal<int> _pluginModuleId = new AsyncLocal<int>();
        private int _lastOrderNumber;

        internal readonly object Sync = new object();
        internal readonly Dictionary<Guid, Order> Orders = new Dictionary<Guid, Order>();
        internal readonly List<Client> Clients = new List<Client>();
        internal readonly Dictionary<string, IPaymentProcessor> PaymentProcessors = new Dictionary<string, IPaymentProcessor>();
        internal readonly Dictionary<(int pluginId, string serviceName, string name), Delegate> ExternalOperations = new Dictionary<(int, string, string), Delegate>();
        internal readonly List<PluginButton> Buttons = new List<PluginButton>();

        /// <summary>Licence module id of the plug-in now running (set by the host while it starts a plug-in); names the external operations it registers.</summary>
        public static int PluginModuleId { get => _pluginModuleId.Value; set => _pluginModuleId.Value = value; }

        /// <summary>Loads the data file (default: frontdata.json beside this assembly) and sets <see cref="PluginContext"/>.</summary>
        public static InMemoryHost Install(string dataFile = null, string rootDirectory = null)
        {
            // The data file ships beside this assembly (test runners may load a shadow copy: then the base directory).
            dataFile = dataFile ?? new[] { Path.GetDirectoryName(typeof(InMemoryHost).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory }
                .Select(d => Path.Combine(d, "frontdata.json")).FirstOrDefault(File.Exists) ?? "frontdata.json";
            var host = new InMemoryHost(dataFile,
                rootDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontData"));
            PluginContext.Operations = host.Operations;
            PluginContext.Notifications = host.Notifications;
            PluginContext.Integration = host.Integration;
            PluginContext.Licensing = host.Licensing;
            PluginContext.Log = host.Log;
            return host;
        }

        public InMemoryHost(string dataFile, string rootDirectory)
        {
            Operations = new OperationService(this);
            FrontOperations = new OperationService(this, isFront: true);
            Integration = new PluginIntegrationService(this, rootDirectory);
            var data = Data = JObject.Parse(File.ReadAllText(dataFile));
            Restaurant = data["restaurant"].ToObject<Restaurant>();
            Terminal = data["terminal"].ToObject<Restaurant>();
            TerminalsGroup = new TerminalsGroup { Id = (Guid)data["terminalsGroup"]["id"], Name = (string)data["terminalsGroup"]["name"], MainTerminal = Terminal, PriceCategory = data["priceCategory"]?.ToObject<Restaurant>(), Host = this };
            PointsOfSale = data["pointsOfSale"].ToObject<List<Restaurant>>();
            Users = data["users"].Select(u => { var user = u.ToObject<User>(); user.Pin = (string)u["pin"]; return user; }).ToList();
            Tables = data["sections"].SelectMany(s =>
            {
                var section = s.ToObject<Restaurant>();
                return s["tables"].Select(t => { var table = t.ToObject<Table>(); table.Section = section; return table; });
            }).ToList();
            Products = data["productGroups"].SelectMany(g =>
            {
                var group = g.ToObject<Restaurant>();
                return g["products"].Select(p => { var product = p.ToObject<Product>(); product.Parent = group; return product; });
            }).ToList();
            OrderTypes = data["orderTypes"].ToObject<List<Restaurant>>();
            PaymentTypes = data["paymentTypes"].ToObject<List<PaymentType>>();
            Clients.AddRange(data["clients"]?.ToObject<List<Client>>() ?? new List<Client>());
            var sticker = (string)data["stickerPrinter"];
            StickerPrinter = sticker == null ? null : new PrinterRef { Name = sticker };
        }

        public OperationService Operations { get; }
        /// <summary>The front's own operations: edits the cashier makes on the screen.</summary>
        public OperationService FrontOperations { get; }
        public NotificationService Notifications { get; } = new NotificationService();
        public PluginIntegrationService Integration { get; }
        public ILicensingService Licensing { get; } = new RefusingLicensingService();
        public ILog Log { get; } = new ConsoleLog();
        public IViewManager ViewManager { get; set; } = new ConsoleViewManager();
        public PrinterRef ReceiptPrinter { get; } = new PrinterRef { Name = "Receipt printer" };
        public PrinterRef StickerPrinter { get; }

        public Restaurant Restaurant { get; }
        public Restaurant Terminal { get; }
        public TerminalsGroup TerminalsGroup { get; }
        public IReadOnlyList<IPointOfSale> PointsOfSale { get; }
        public IReadOnlyList<User> Users { get; }
        public IReadOnlyList<Table> Tables { get; }
        public IReadOnlyList<Product> Products { get; }
        public IReadOnlyList<IOrderType> OrderTypes { get; }
        public IReadOnlyList<PaymentType> PaymentTypes { get; }
        public CafeSession CafeSession { get; private set; }
        public IScreen CurrentScreen { get; private set; } = new MainScreen();

        /// <summary>Where the host writes what the front shows or prints.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        internal int NextOrderNumber() => Interlocked.Increment(ref _lastOrderNumber);

        internal Client GetClient(Guid id)
        {
            lock (Sync) return Clients.FirstOrDefault(c => c.Id == id) ?? throw new EntityNotFoundException($"Client {id} not found");
        }

        internal IDisposable AddButton(PluginButton button)
        {
            lock (Sync) Buttons.Add(button);
            return new Unsubscriber(() => { lock (Sync) Buttons.Remove(button); });
        }

        public IReadOnlyList<PluginButton> GetButtons()
        {
            lock (Sync) return Buttons.ToList();
        }

        /// <summary>
        /// Runs beside the plug-ins the other front plug-ins that WaiterServer calls through external operations, as a
        /// front with them installed does: card on entry, marking, fiscal, SBP, and alcohol marking with the data file's
        /// draught beer taps.
        /// </summary>
        public void InstallOtherPlugins()
        {
            InstallCardOnEntryPlugin();
            InstallMarkingPlugin();
            InstallFiscalPlugin();
            InstallSbpPlugin();
            InstallAlcoholMarkingPlugin((Data["draughtBeerTaps"] ?? new JArray()).Select(t => ((string)t["product"], (decimal)t["portionVolume"], (string)t["kegMark"])).ToArray());
        }

        /// <summary>Shows a screen and fires ScreenChanged.</summary>
        public void ShowScreen(IScreen screen)
        {
            CurrentScreen = screen;
            Notifications.ScreenChanged.Fire(screen);
        }

        /// <summary>Whether the order is open on the order edit or payment screen (then the front holds it).</summary>
        public bool IsOnScreen(Guid orderId) =>
            (CurrentScreen as IOrderEditScreen)?.Order.Id == orderId || (CurrentScreen as IPaymentScreen)?.Order.Id == orderId;

        internal void Show(string kind, string title, string message) => Output.WriteLine($"[{kind}] {title}: {message}");

        internal void PrintText(string printer, string text) => Output.WriteLine($"----- {printer} -----{Environment.NewLine}{text}-----");

        /// <summary>Renders the front's printing markup as plain text, 42 characters wide.</summary>
        public static string Render(XElement markup)
        {
            var text = new StringBuilder();
            foreach (var element in markup?.Elements() ?? Enumerable.Empty<XElement>())
            {
                switch (element.Name.LocalName)
                {
                    case "center": text.AppendLine(element.Value.PadLeft((42 + element.Value.Length) / 2)); break;
                    case "line": text.AppendLine(new string((element.Value + "-")[0], 42)); break;
                    case "qrcode": text.AppendLine($"[QR code: {element.Value}]"); break;
                    case "pagecut": text.AppendLine("- - - - - - - - - - 8< - - - - - - - - - -"); break;
                    default: text.AppendLine(element.Value); break;
                }
            }
            return text.ToString();
        }
    }

    public sealed class PluginButton
    {
        public PluginButton(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> pluginsMenuCallback,
            Action<(IOrder order, IOperationService os, IViewManager vm)> orderEditCallback)
        {
            Caption = caption;
            PluginsMenuCallback = pluginsMenuCallback;
            OrderEditCallback = orderEditCallback;
        }

        public string Caption { get; }
        public Action<(IViewManager vm, IReceiptPrinter printer)> PluginsMenuCallback { get; }
        public Action<(IOrder order, IOperationService os, IViewManager vm)> OrderEditCallback { get; }
        public bool OnOrderEditScreen => OrderEditCallback != null;
    }

    public partial class NotificationService : INotificationService
    {
        public Notification<IScreen> ScreenChanged { get; } = new Notification<IScreen>();
        public Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Notification<EntityChangedEventArgs<IOrder>>();
        public Notification<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; } = new Notification<EntityChangedEventArgs<ICafeSession>>();
        public Notification<EntityChangedEventArgs<IUser>> UserChanged { get; } = new Notification<EntityChangedEventArgs<IUser>>();
        public Notification<IReadOnlyList<IUser>> UserSessionChanged { get; } = new Notification<IReadOnlyList<IUser>>();
        public Notification<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; } = new Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Notification<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; } = new Notification<(IOrder, IUser, IOperationService, IViewManager)>();
        public Notification<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters { get; } = new Notification<(IOrder, Guid[], IUser)>();
        public ChequeNotification<BillCheque> BillChequePrinting { get; } = new ChequeNotification<BillCheque>();
        public ChequeNotification<CashCheque> CashChequePrinting { get; } = new ChequeNotification<CashCheque>();

        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<EntityChangedEventArgs<ICafeSession>> INotificationService.CafeSessionChanged => CafeSessionChanged;
        IObservable<EntityChangedEventArgs<IUser>> INotificationService.UserChanged => UserChanged;
        IObservable<IReadOnlyList<IUser>> INotificationService.UserSessionChanged => UserSessionChanged;
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> INotificationService.BeforeOrderBill => BeforeOrderBill;
        IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> INotificationService.OrderSplittedByCashRegisters => OrderSplittedByCashRegisters;
    }

    public partial class PluginIntegrationService : IPluginIntegrationService
    {
        private readonly string _root;

        public PluginIntegrationService(InMemoryHost host, string root) => _root = root;

        /// <summary>Name of the plug-in whose directories are handed out (the host sets it when it starts a plug-in).</summary>
        public string PluginName { get; set; } = "Plugin";

        public string GetConfigsDirectoryPath() => Directory.CreateDirectory(Path.Combine(_root, "PluginConfigs", PluginName)).FullName;
        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(Path.Combine(_root, "PluginData", PluginName)).FullName;
    }

    /// <summary>The licence server's answer: there is never a free slot.</summary>
    public partial class RefusingLicensingService : ILicensingService
    {
        public IDisposable AcquireSlot(int moduleId, Guid userId) =>
            throw new InsufficientLicenseException($"No free licence slot for module {moduleId}");
    }

    public sealed class ConsoleLog : ILog
    {
        private static readonly object Sync = new object();

        private static void Write(string level, string message, Exception exception = null)
        {
            lock (Sync) Console.Out.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}{(exception == null ? "" : Environment.NewLine + exception)}");
        }

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO ", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO ", string.Format(format, args));
        public void Warn(string message) => Write("WARN ", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);
    }

    /// <summary>Shows popups on the console; the cashier answers on the next input line (no line: no / cancel).</summary>
    public partial class ConsoleViewManager : IViewManager
    {
        public TextReader Input { get; set; } = Console.In;

        private string Ask(string prompt)
        {
            Console.Out.WriteLine(prompt);
            return Input.ReadLine()?.Trim();
        }

        public void ShowOkPopup(string title, string message) => Console.Out.WriteLine($"[Popup] {title}: {message}");
        public void ShowErrorPopup(string message, string title) => Console.Out.WriteLine($"[Error popup] {title}: {message}");
        public bool ShowYesNoPopup(string title, string message) =>
            string.Equals(Ask($"[Yes/No popup] {title}: {message} (y/n)"), "y", StringComparison.OrdinalIgnoreCase);

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            var answer = Ask($"[Chooser popup] {title}: {string.Join(", ", items.Select((item, i) => $"{i + 1}) {item}"))} (number, empty to cancel)");
            return int.TryParse(answer, out var n) && n >= 1 && n <= items.Count ? n - 1 : -1;
        }

        public void ChangeProgressBarMessage(string message) => Console.Out.WriteLine($"[Progress] {message}");
    }
}
