using System;
using Arbus.Network;

namespace WaiterServer.Infrastructure.Servers
{
    /// <summary>The one HTTP client the plug-in's HTTP contexts send through.</summary>
    [Singleton(typeof(INativeHttpClient))]
    public class PluginNativeHttpClient : NativeHttpClient
    {
    }

    /// <summary>
    /// The HTTP context for endpoints that carry their whole address (the Card5 connection check,
    /// the Card5 Advanced server): it adds no headers and has no address of its own.
    /// </summary>
    [Singleton(typeof(IHttpClientContext))]
    public class AbsoluteAddressHttpClientContext : HttpClientContext
    {
        public AbsoluteAddressHttpClientContext(INativeHttpClient client) : base(client)
        {
        }

        /// <summary>Ignored for absolute endpoint addresses.</summary>
        public override Uri GetBaseUri() => new Uri("http://127.0.0.1/");
    }
}
