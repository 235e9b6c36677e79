/*
 * SignalR user IDs are the raw WaiterId header value.
 */
using Microsoft.AspNet.SignalR;

namespace WaiterServer.SelfHost.WebApi.SignalR
{
    public class UserIdProvider : IUserIdProvider
    {
        public string GetUserId(IRequest request) => request.Headers["WaiterId"];
    }
}
