// Stands in for the front (the POS host program): loads the plug-ins named on the command line and reads cashier commands on stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;

namespace FrontHost
{
    public static class Program
    {
        private const string Help = @"Commands:
  help                              this list
  list users|tables|products|paytypes|orders|buttons
  login <pin> | logout              open / close the user's session
  session open|close                open / close the cafe session
  order <table>                     create an order on the table
  show <order>                      show the order
  open <order> | main               show the order edit screen / the main screen
  add <order> <product> [amount]    add a product (by its number) to the order
  amount <order> <item> <amount>    change an item's amount (item by position; 0 removes it)
  bill <order>                      print the bill
  paymentscreen <order>             go to the payment screen
  pay <order> <payment type>        pay the rest and close the order when paid
  delete <order>                    delete the order
  press <button>                    press a plug-in button (by its position in 'list buttons')
  quit                              stop the plug-ins and exit";

        public static int Main(string[] args)
        {
            // The front runs a plug-in with its own .config file as the AppDomain's configuration.
            var config = args.Select(a => Path.GetFullPath(a) + ".config").FirstOrDefault(File.Exists);
            if (config != null && AppDomain.CurrentDomain.SetupInformation.ConfigurationFile != config)
            {
                var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
                return AppDomain.CreateDomain("Front", null, setup).ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }

            var host = InMemoryHost.Install();
            host.InstallOtherPlugins();
            var pluginDirectories = args.Select(a => Path.GetDirectoryName(Path.GetFullPath(a))).Distinct().ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                var file = pluginDirectories.Select(d => Path.Combine(d, new AssemblyName(e.Name).Name + ".dll")).FirstOrDefault(File.Exists);
                return file == null ? null : Assembly.LoadFrom(file);
            };
            var plugins = args.SelectMany(a => LoadPlugins(host, a)).ToList();
            Console.WriteLine($"FrontHost: {plugins.Count} plug-in(s) running. Type 'help' for the commands.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    Run(host, words);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error: {e.GetType().Name}: {e.Message}");
                }
            }

            foreach (var plugin in plugins)
            {
                try { plugin.Dispose(); }
                catch (Exception e) { host.Log.Error($"Plug-in {plugin.GetType().FullName} failed to stop", e); }
            }
            Console.WriteLine("FrontHost: plug-ins stopped.");
            return 0;
        }

        /// <summary>Creates the plug-in classes of the assembly; one whose licence module the licensing service refuses is not created.</summary>
        private static IEnumerable<IFrontPlugin> LoadPlugins(InMemoryHost host, string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.Where(t => typeof(IFrontPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            {
                host.Integration.PluginName = assembly.GetName().Name;
                InMemoryHost.PluginModuleId = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId ?? 0;
                if (InMemoryHost.PluginModuleId != 0)
                {
                    // The front's check of the plug-in's licence: a slot of its module for this terminal.
                    try { host.Licensing.AcquireSlot(InMemoryHost.PluginModuleId, host.Terminal.Id); }
                    catch (InsufficientLicenseException e)
                    {
                        host.Log.Warn($"Plug-in {type.FullName} not loaded: licence refused ({e.Message})");
                        continue;
                    }
                }
                IFrontPlugin plugin = null;
                try
                {
                    plugin = (IFrontPlugin)Activator.CreateInstance(type);
                    host.Log.Info($"Plug-in {type.FullName} started");
                }
                catch (Exception e)
                {
                    host.Log.Error($"Plug-in {type.FullName} failed to start", e.InnerException ?? e);
                }
                if (plugin != null) yield return plugin;
            }
        }

        private static void Run(InMemoryHost host, string[] w)
        {
            int N(int i) => int.Parse(w[i], CultureInfo.InvariantCulture);
            decimal D(int i) => decimal.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "help": Console.WriteLine(Help); break;
                case "list": List(host, w.Length > 1 ? w[1] : ""); break;
                case "login": Console.WriteLine($"Logged in: {host.Login(w[1]).Name}"); break;
                case "logout": host.Logout(); Console.WriteLine("Logged out"); break;
                case "session" when w[1] == "open": Console.WriteLine($"Cafe session {host.OpenCafeSession().Number} open"); break;
                case "session" when w[1] == "close": host.CloseCafeSession(); Console.WriteLine("Cafe session closed"); break;
                case "order": Show(host.CreateOrder(N(1))); break;
                case "show": Show(host.FindOrder(N(1))); break;
                case "open": Show(host.OpenOrder(N(1))); break;
                case "main": host.ShowMainScreen(); Console.WriteLine("Main screen"); break;
                case "add": Show(host.AddProduct(N(1), w[2], w.Length > 3 ? D(3) : 1)); break;
                case "amount": Show(host.ChangeAmount(N(1), N(2), D(3))); break;
                case "bill": Show(host.PrintBill(N(1))); break;
                case "paymentscreen": Console.WriteLine(host.GoToPaymentScreen(N(1)) ? "Payment screen" : "A plug-in kept the payment screen closed"); break;
                case "pay": Show(host.Pay(N(1), string.Join(" ", w.Skip(2)))); break;
                case "delete": Show(host.DeleteOrder(N(1))); break;
                case "press": host.PressButton(N(1)); break;
                default: Console.WriteLine($"Unknown command '{w[0]}'. Type 'help'."); break;
            }
        }

        private static void List(InMemoryHost host, string what)
        {
            IEnumerable<string> lines;
            switch (what)
            {
                case "users": lines = host.Users.Select(u => $"{u.Name}{(u.IsSessionOpen ? " (session open)" : "")}"); break;
                case "tables": lines = host.Tables.Select(t => $"{t.Number}: {t.Name} ({t.Section.Name})"); break;
                case "products": lines = host.Products.Select(p => $"{p.Number}: {p.Name} {p.Price:0.00}"); break;
                case "paytypes": lines = host.PaymentTypes.Select(p => $"{p.Name} ({p.Kind})"); break;
                case "orders": lines = host.Operations.GetOrders(true).Select(o => o.ToString()); break;
                case "buttons": lines = host.GetButtons().Select((b, i) => $"{i + 1}: {b.Caption} ({(b.OnOrderEditScreen ? "order edit screen" : "plug-ins menu")})"); break;
                default: lines = new[] { "list users|tables|products|paytypes|orders|buttons" }; break;
            }
            foreach (var line in lines) Console.WriteLine(line);
        }

        private static void Show(IOrder order)
        {
            Console.WriteLine($"Order #{order.Number}: {order.Status}, table {string.Join(",", order.Tables.Select(t => t.Number))}, sum {order.ResultSum:0.00}, revision {order.Revision}");
            var i = 0;
            foreach (var item in order.Items.OfType<IOrderProductItem>())
                Console.WriteLine($"  {++i}. {item.Product.Name} x {item.Amount:0.###} = {item.Cost:0.00}");
            foreach (var payment in order.Payments)
                Console.WriteLine($"  paid {payment.Sum:0.00} by {payment.Type.Name} ({payment.Status})");
        }
    }
}
