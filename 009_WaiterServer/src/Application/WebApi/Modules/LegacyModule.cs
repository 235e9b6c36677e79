/*
 * Registers the order-editing routes of LegacyController under /api/op/ on a SecureNancyModule
 * base. The parameterless routes of the same controller and base path are in LegacyUnsecureModule,
 * on a PluginNancyModule base. Each handler runs asynchronously and gives HandleRequest a lambda
 * that picks the controller action. GET routes pass path segments converted by casts, and POST
 * routes read a DTO from the body with FromBody.
 */
using System;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Routing;
using Nancy.Security;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules;

public class LegacyModule : SecureNancyModule<LegacyController>
{
    public LegacyModule(IServiceProvider services) : base(services, "/api/op/")
    {
        // The cast turns the dynamic orderid segment into a Guid, so a request to
        // /api/op/orderproto/{orderid}/{token} reaches OrderProto with that Guid and the route's
        // cancellation token.
        Get["orderproto/{orderid}/{token}", true] = (p, ct) => HandleRequest(x => x.OrderProto((Guid)p.orderid, ct));
        Get["deleteorder/{pin}/{orderId}", true] = (p, ct) => HandleRequest(x => x.DeleteOrder((Guid)p.orderId, ct));
        Get["orderbycardnumberproto/{token}/{cardNumber}", true] = (p, ct) => HandleRequest(x => x.OrderByCardNumberProto((string)p.cardNumber, ct));
        Post["saveneworderproto/{pin}/{token}", true] = (p, ct) => HandleRequest(x => x.SaveNewOrderProto(FromBody<Waiter.Shared.Dto.SaveOrderDto>()));
        Post["saveorderproto/{pin}", true] = (p, ct) => HandleRequest(x => x.SaveOrderProto(FromBody<Waiter.Shared.Dto.SaveOrderDto>()));
        Post["cookcourse/{pin}", true] = (p, ct) => HandleRequest(x => x.CookCourse(FromBody<Waiter.Shared.Dto.ServeCourseDto>()));
        Post["cookproduct/{pin}", true] = (p, ct) => HandleRequest(x => x.CookProduct(FromBody<Waiter.Shared.Dto.CookProductDto>()));
        Post["serve/{pin}", true] = (p, ct) => HandleRequest(x => x.Serve(FromBody<Waiter.Shared.Dto.ServeProductDto>()));
        Post["unserve/{pin}", true] = (p, ct) => HandleRequest(x => x.Unserve(FromBody<Waiter.Shared.Dto.ServeProductDto>()));
    }
}
