/*
 * Wraps the GetSbpPaymentUrl operation of the SbpPluginOperations service, sending a Guid and
 * returning a string, or null without a single provider.
 */
using System;

using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations {
    public class GetSbpPaymentUrlOperation : ExternalOperation<Guid, string> {
        protected override ILogger Logger => LogHost.GetLogger<GetSbpPaymentUrlOperation>();

        public override string ServiceName => "SbpPluginOperations";
        public override string OperationName => "GetSbpPaymentUrl";
    }
}
