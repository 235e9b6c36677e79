/*
 * Routes loyalty operations under /api/ to LoyaltyController. Three POSTs under op/ read check-in
 * or uncheckin request bodies, and two GETs take an order id from the path as a Guid.
 */
using System;
using Nancy;
using Nancy.Security;
using Waiter.Shared.Dto;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules;

public class LoyaltyModule : SecureNancyModule<LoyaltyController>
{
    public LoyaltyModule(IServiceProvider services) : base(services, "/api/")
    {
        // Both getLoyalty and uncheckin bind the same WaiterUncheckinRequest type. The discards
        // ignore the route parameters and the cancellation token.
        Post["op/getLoyalty", true] = (_, _) => HandleRequest(x => x.Loyalty(FromBody<WaiterUncheckinRequest>()));
        Post["op/uncheckin", true]  = (_, _) => HandleRequest(x => x.UnlinkGuest(FromBody<WaiterUncheckinRequest>()));
        Post["op/checkin", true]  = (_, _) => HandleRequest(x => x.LinkGuest(FromBody<WaiterCheckinRequest>()));
        // With the /api/ base, this resolves to /api/orders/{orderId}/loyalty/paymentLimits.
        Get["orders/{orderId}/loyalty/paymentLimits", true] = (p, _) => HandleRequest(x => x.GetPaymentLimits((Guid)p.orderId));
        Get["loyalty/forOrder/{orderId}", true] = (p, _) => HandleRequest(x => x.GetLoyaltyForOrder((Guid)p.orderId));
            
    }

}
