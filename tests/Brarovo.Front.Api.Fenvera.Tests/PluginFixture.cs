using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store;
using Brarovo.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.Fenvera.Tests
{
    /// <summary>
    /// The plug-in created as the front creates it once its licence check passes (the licence stand-in
    /// refuses it, so FrontHost does not load it), with its .config (BaseUrl at the Fenvera stand-in,
    /// IsBindingServer on): the in-memory host, the stand-in server, a logged-in cashier and an open
    /// cafe session.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public InMemoryHost Host { get; }
        public FenveraServer.FenveraServer Server { get; }
        public Plugin Plugin { get; }
        public StringWriter Output { get; } = new StringWriter();
        public ClientOrderBindingService Bindings { get; } = new ClientOrderBindingService("http://127.0.0.1:8912", null);

        public PluginFixture()
        {
            Server = new FenveraServer.FenveraServer("http://127.0.0.1:8911/", "local-key",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fenvera-data.json"));
            Host = InMemoryHost.Install();
            Host.Output = Output;
            Host.Login("1111");
            Host.OpenCafeSession();
            Plugin = new Plugin();
            // The QR form is fetched in the background; the cash cheque handler follows it.
            for (var i = 0; i < 50 && QrLink.Instance.Link == null; i++) Thread.Sleep(100);
        }

        /// <summary>A new order with the products (number, amount) on table 1.</summary>
        public (Guid Id, int Number) NewOrder(params (string product, decimal amount)[] items)
        {
            var order = Host.CreateOrder(1);
            foreach (var (product, amount) in items) order = Host.AddProduct(order.Number, product, amount);
            return (order.Id, order.Number);
        }

        public string StoreFile() =>
            Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                $"fenvera-store-{DateTime.Now:dd-MM-yyyy}.json", SearchOption.AllDirectories).Single();

        public void Dispose()
        {
            Plugin.Dispose();
            Server.Dispose();
        }
    }
}
