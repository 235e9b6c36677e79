/*
 * Stores a new correlation ID for each request in the context's items and reads it back later.
 * Setting it twice on one context throws, because Items.Add rejects a duplicate key. Reading
 * returns the default Guid when no ID was set.
 */
using System;
using Nancy;

namespace WaiterServer.Infrastructure.HttpHost.NancyExtensions
{
    public static class NancyContextExtensions
    {
        private const string _correlationIdKey = "CorrelationId";
        
        public static Guid SetCorrelationId(this NancyContext nancyContext)
        {
            var correlationId = Guid.NewGuid();
            nancyContext.Items.Add(_correlationIdKey, correlationId);
            return correlationId;
        }

        public static Guid GetCorrelationId(this NancyContext nancyContext)
        {
            if(nancyContext.Items.TryGetValue(_correlationIdKey, out var correlationId))
            {
                return (Guid)correlationId;
            }

            return Guid.Empty;
        }
    }
}
