/*
 * Wraps the WaiterToOMV operation of the WaiterToOMV service, bool in and bool out.
 * VerifyMarkingCodeOperation checks whether this service is present.
 */
using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations.MarkingOperations {
    public class WaiterToOmvOperation : ExternalOperation<bool, bool> {
        protected override ILogger Logger => LogHost.GetLogger<WaiterToOmvOperation>();

        public override string ServiceName => "WaiterToOMV";
        public override string OperationName => "WaiterToOMV";
    }
}
