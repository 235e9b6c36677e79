using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Application.LoyaltySystems
{
    [Transient]
    public class ExternalDataLoyaltySystem : BrdLoyaltySystem
    {
        /// <summary>
        /// This key stores the raw scanned value on the order, so it can be read back later.
        /// </summary>
        public const string _checkinScannedValueKey = "arbus.iikowaiter.checkinscannedvalue";

        public ExternalDataLoyaltySystem(IClientService clientService, IOrderEditor orderEditor, IOrderCache ordersCache) 
            : base(clientService, orderEditor, ordersCache)
        { }

        public override Task Checkin(Guid orderId, string scannedValue, ICredentials credentials)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // The raw value is saved before the client lookup, so it stays on the order even if
            // linking fails.
            PluginContext.Operations.AddOrderExternalData(_checkinScannedValueKey, scannedValue, order, credentials);
            // When the value matches no client, a new one is created with the value as both phone
            // and card, named after the card number.
            var client = FindClient(scannedValue) ?? _clientService.Create($"Карта № {scannedValue}", string.Empty, scannedValue, scannedValue, credentials)!;
            LinkClient(orderId, client, credentials);
            return Task.CompletedTask;
        }
    }
}
