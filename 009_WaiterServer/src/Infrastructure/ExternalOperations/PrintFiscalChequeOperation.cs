/*
 * Prints a fiscal cheque through the Waiter2Fiscal service on a terminal chosen by probing.
 * ExecuteRemotely walks the host's terminals in order and pings each with a one-second limit. It
 * sends the PrintFiscalCheque request to the first terminal that answers, and returns false when
 * none does. The inherited Execute uses the locally discovered provider instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations {
    public class PrintFiscalChequeOperation : ExternalOperation<(Guid orderId, Guid departmentId), bool> {
        protected override ILogger Logger => LogHost.GetLogger<PrintFiscalChequeOperation>();

        public override string ServiceName => "Waiter2Fiscal";
        public override string OperationName => "PrintFiscalCheque";

        public bool ExecuteRemotely((Guid orderId, Guid deviceId) request, IOperationService operationService) {
            var terminal = GetTerminalWithWaiter2Fiscal(operationService);
            if (terminal is null) {
                return false;
            }

            Logger.LogInformation("Printing fiscal cheque on \"{TerminalName}\" terminal", terminal.Name);
            return operationService.CallExternalOperation<(Guid, Guid), bool>(21016318, ServiceName, OperationName, request, terminal);
        }

        private static ITerminal GetTerminalWithWaiter2Fiscal(IOperationService operationService) {
            foreach (var terminal in operationService.GetTerminals()) {
                try {
                    // Blocks this thread for up to one second per terminal. For example, if
                    // terminal A times out and B answers, B is used.
                    var result = PingWaiter2Fiscal(operationService, terminal).GetAwaiter().GetResult();
                    if (result) {
                        return terminal;
                    }
                }
                catch (ExternalOperationCallingException e) when (e.Reason is ExternalOperationCallingExceptionReason.OperationNotFound
                                                                       or ExternalOperationCallingExceptionReason.TerminalNotAvailable) { }
                catch (TaskCanceledException) { }
            }

            return null;
        }

        private static Task<bool> PingWaiter2Fiscal(IOperationService operationService, ITerminal terminal) {
            // Whichever happens first settles the task: the ping returning (true), the ping
            // throwing, or the one-second timer cancelling it. The Try methods turn later outcomes
            // into no-ops. A timed-out ping keeps running in the background.
            var tcs = new TaskCompletionSource<bool>();
            var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(1));
            cts.Token.Register(() => tcs.TrySetCanceled());
            Task.Run(() => {
                try {
                    new PingWaiter2FiscalOperation().ExecuteRemotely(operationService, terminal);
                    tcs.TrySetResult(true);
                }
                catch (Exception e) {
                    tcs.TrySetException(e);
                }
                finally {
                    cts.Dispose();
                }
            }, cts.Token);
            return tcs.Task;
        }
    }
}
