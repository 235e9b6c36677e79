/*
 * Maps the payment routes to PaymentController actions behind authentication. Every route runs
 * asynchronously through HandleRequest, and order ids from the path are parsed with new Guid,
 * which throws on a malformed value.
 */
namespace WaiterServer.Application.WebApi.Modules
{
    using Controllers;
    using System;

    public class PaymentModule : SecureNancyModule<PaymentController>
    {
        public PaymentModule(IServiceProvider services)
          : base(services)
        {
            // The token segment must be present to match the route but is not passed to the
            // controller, and neither is the pin segment of the pay route.
            Get["api/op/orderpayproto/{orderid}/{token}", true] = (p, ct) => HandleRequest(x => x.GetOrderForPayment(new Guid(p.orderid)));

            Put["api/op/orderpayproto/{orderid}", true] = (p, ct) => HandleRequest(x => x.SavePaymentData(new Guid(p.orderid), FromBody<Waiter.Shared.Dto.OrderPaymentDataRequestDto>()));

            Post["api/op/payorder/{pin}", true] = (p, ct) => HandleRequest(x => x.PayOrder(FromBody<Waiter.Shared.Dto.OrderPaymentDataRequestDto>()));

            Get["api/v1/orders/{orderId}/payment/sbp-payment-url", true] = (p, ct) => HandleRequest(x => x.GetSbpPaymentUrl(new Guid(p.orderId)));
        }
    }
}
