/*
 * Calls GetOrderItemMarkingCode in the MarkingOperations service with an (orderId, itemId) pair
 * and returns a string, or null when no single provider is found.
 */
using System;

using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations.MarkingOperations {
    public class GetOrderItemMarkingCodeOperation : MarkingOperation<(Guid orderId, Guid itemId), string> {
        protected override ILogger Logger => LogHost.GetLogger<GetOrderItemMarkingCodeOperation>();

        public override string OperationName => "GetOrderItemMarkingCode";
    }
}
