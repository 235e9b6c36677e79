/*
 * Records every scanned value on the order and, when no client matches, creates a placeholder
 * client instead of failing check-in.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Application.LoyaltySystems.Brd;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.LoyaltySystems.ExternalData
{
    [Transient]
    public class ExternalDataLoyaltySystem : BrdLoyaltySystem
    {
        public const string _checkinScannedValueKey = "arbus.iikowaiter.checkinscannedvalue";

        public ExternalDataLoyaltySystem(IClientRepository clientService, IOrderEditorFactory orderEditorFactory)
            : base(clientService, orderEditorFactory)
        { }

        public override Task Checkin(PluginOrder order, string scannedValue, ICredentials credentials)
        {
            // Saved before the lookup, so the raw value stays on the front order under the key
            // even if lookup or creation then throws.
            PluginContext.Operations.AddOrderExternalData(_checkinScannedValueKey, scannedValue, order.FrontOrder, credentials);
            // The placeholder is named after the scanned value, has an empty second name, and uses
            // the value as both phone and card.
            var client = FindClient(scannedValue) ?? _clientService.Create($"Карта № {scannedValue}", string.Empty, scannedValue, scannedValue, credentials)!;
            return LinkClient(order, client, credentials);
        }
    }
}
