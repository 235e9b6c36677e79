/*
 * Combines the two providers. Marked-product checks and reading codes use order data through
 * IikoMarkingProvider, while verifying and setting codes go through the external operations.
 */
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using System;
using WaiterServer.Application.Marking;

namespace WaiterServer.Application.Marking
{
    public class WaiterToOmvMarkingProvider : IMarkingProvider
    {
        private readonly ExternalMarkingProvider _externalMarkingProvider;
        private readonly IikoMarkingProvider _iikoMarkingProvider;

        public WaiterToOmvMarkingProvider(
            ExternalMarkingProvider externalMarkingProvider,
            IikoMarkingProvider iikoMarkingProvider)
        {
            _externalMarkingProvider = externalMarkingProvider;
            _iikoMarkingProvider = iikoMarkingProvider;
        }

        /// <summary>
        /// This is true because VerifyMarkingCode is routed to the external provider, which
        /// supports it, unlike IikoMarkingProvider.
        /// </summary>
        public bool VerifyMarkingCodeEnabled => true;

        public bool IsMarked(IProduct product) => _iikoMarkingProvider.IsMarked(product);
        public string? GetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem) => _iikoMarkingProvider.GetOrderItemMarkingCode(order, orderItem);

        /// <summary>
        /// Writes go through the external operation, so a non-empty reqId is required and the code
        /// is parsed there, while reads come from the order item's own field.
        /// </summary>
        public void SetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem, string markingCode, string reqId) =>
            _externalMarkingProvider.SetOrderItemMarkingCode(order, orderItem, markingCode, reqId);

        public string? VerifyMarkingCode(Guid productId, string markingCode) => _externalMarkingProvider.VerifyMarkingCode(productId, markingCode);
    }
}
