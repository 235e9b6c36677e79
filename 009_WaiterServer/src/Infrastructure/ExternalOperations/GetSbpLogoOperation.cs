/*
 * Wraps the GetSbpLogo operation of the SbpPluginOperations service, sending a string and
 * returning a string, or null when no single provider exists.
 */
using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations {
    public class GetSbpLogoOperation : ExternalOperation<string, string> {
        protected override ILogger Logger => LogHost.GetLogger<GetSbpLogoOperation>();

        public override string ServiceName => "SbpPluginOperations";
        public override string OperationName => "GetSbpLogo";
    }
}
