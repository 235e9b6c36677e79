/*
 * Pings the Waiter2Fiscal service on one given terminal. ExecuteRemotely passes a hard-coded id
 * instead of the looked-up plugin id that Execute uses, and any failure reaches the caller as an
 * exception. PrintFiscalChequeOperation uses this to probe terminals.
 */
using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations {
    public class PingWaiter2FiscalOperation : ExternalOperation<VoidValue, VoidValue> {
        protected override ILogger Logger => LogHost.GetLogger<PingWaiter2FiscalOperation>();

        public override string ServiceName => "Waiter2Fiscal";
        public override string OperationName => "Ping";

        public void ExecuteRemotely(IOperationService operationService, ITerminal terminal) {
            operationService.CallExternalOperation<VoidValue, VoidValue>(21016318, ServiceName, OperationName, VoidValue.Default, terminal);
        }
    }
}
