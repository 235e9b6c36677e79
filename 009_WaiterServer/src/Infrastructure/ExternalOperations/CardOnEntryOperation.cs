/*
 * Describes the remote FindOrder operation of the CardOnEntry service, which is sent a (uuid,
 * departmentId) pair. Through Execute it yields Guid.Empty when no single provider exists.
 */
using System;

using Microsoft.Extensions.Logging;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ExternalOperations {
    public class CardOnEntryOperation : ExternalOperation<(string uuid, Guid departmentId), Guid> {
        protected override ILogger Logger => LogHost.GetLogger<CardOnEntryOperation>();

        public override string ServiceName => "CardOnEntry";

        public override string OperationName => "FindOrder";
    }
}
