using System;
using Microsoft.Owin;

namespace WaiterServer.SelfHost.Extensions
{
    public static class OwinRequestExtensions
    {
        private const string CorrelationIdKey = "WaiterServer.CorrelationId";

        /// <summary>
        /// The id that ties a request's log lines together; made on first call, the same after.
        /// </summary>
        public static Guid GetCorrelationId(this IOwinRequest request)
        {
            var correlationId = request.Get<Guid?>(CorrelationIdKey);
            if (correlationId == null)
            {
                correlationId = Guid.NewGuid();
                request.Set(CorrelationIdKey, correlationId);
            }

            return correlationId.Value;
        }
    }
}
