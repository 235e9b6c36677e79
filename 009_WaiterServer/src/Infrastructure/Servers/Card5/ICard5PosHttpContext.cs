using Arbus.Network;

namespace WaiterServer.Infrastructure.Servers.Card5
{
    /// <summary>
    /// The HTTP context of the Card5 POS server: base address {Loyalty:CardLoyalty:Url}/api/ and the
    /// access token on every request.
    /// </summary>
    public interface ICard5PosHttpContext : IHttpClientContext
    {
    }
}
