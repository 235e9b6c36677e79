/*
 * SignalR hub that, on connect, adds the connection to a group named by the request's OrderId
 * header, so messages can reach one order's clients.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;

namespace WaiterServer.SelfHost.WebApi.SignalR.Hubs;

public class HintsHub : Hub
{
	private string? OrderId => Context.Request.Headers["OrderId"];

	public override Task OnConnected()
	{
		Groups.Add(Context.ConnectionId, OrderId);
		return base.OnConnected();
	}
}
