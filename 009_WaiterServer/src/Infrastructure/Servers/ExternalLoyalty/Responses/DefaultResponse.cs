/*
 * Reply body from the loyalty server whose WaiterMessage, when set, carries the server's message
 * for the waiter.
 */
using System;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Responses;

public class DefaultResponse
{
    public string? WaiterMessage { get; set; }

    public DefaultResponse(string waiterMessage)
    {
        WaiterMessage = waiterMessage ?? throw new ArgumentNullException(nameof(waiterMessage));
    }

    public DefaultResponse()
    {
    }
}
