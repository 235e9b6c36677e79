/*
 * Calls SetOrderItemMarkingCode in the MarkingOperations service with the order, item, marking
 * code and product id. It returns a bool that is false when no single provider exists.
 */
using System;

using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations.MarkingOperations {
    public class SetOrderItemMarkingCodeOperation : MarkingOperation<(Guid orderId, Guid itemId, string markingCode, string productId), bool> {
        protected override ILogger Logger => LogHost.GetLogger<SetOrderItemMarkingCodeOperation>();

        public override string OperationName => "SetOrderItemMarkingCode";
    }
}
