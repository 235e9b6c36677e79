/*
 * Calls IsProductMarked in the MarkingOperations service with a product Guid. False comes back
 * both for a false answer and for a missing provider.
 */
using System;

using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations.MarkingOperations {
    public class IsProductMarkedOperation : MarkingOperation<Guid, bool> {
        protected override ILogger Logger => LogHost.GetLogger<IsProductMarkedOperation>();

        public override string OperationName => "IsProductMarked";
    }
}
