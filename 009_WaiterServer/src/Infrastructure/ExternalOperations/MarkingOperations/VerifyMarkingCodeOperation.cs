/*
 * Calls OnlineCheck in the MarkingOperations service, sending a string and getting a string back.
 */
using System.Linq;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;

using WaiterServer.Application;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations.MarkingOperations {
    public class VerifyMarkingCodeOperation : MarkingOperation<string, string> {
        protected override ILogger Logger => LogHost.GetLogger<VerifyMarkingCodeOperation>();

        public override string OperationName => "OnlineCheck";

        /// <summary>
        /// With DxBxIntegrationEnabled on, one OnlineCheck provider is enough. Otherwise some
        /// plugin must also publish an operation in the WaiterToOMV service.
        /// </summary>
        public override bool Exist(IOperationService operationService) =>
            FeatureFlags.DxBxIntegrationEnabled ? base.Exist(operationService) : PluginWaiterToOmvExists(operationService);

        private bool PluginWaiterToOmvExists(IOperationService operationService) =>
            base.Exist(operationService) && operationService.GetExternalOperations().Any(x => x.serviceName == "WaiterToOMV");
    }
}
